/*
 * Migrates cost-object-to-cost-object allocations (UmlagenArt 3), allowing tblUmlagenSchlüssel as
 * a base table and "Kapazität" as an extra key type. GetErrors adds three checks: the source must
 * be a bookable cost object, every target in tblUmlagenSchlüssel must exist and differ from the
 * base number, and the source must not be one of its own targets. ApplyValues fills the target
 * list from tblUmlagenSchlüssel only when no distribution key is set. It resolves each target
 * through a lazily cached dictionary of all Kostenträger keyed by Nummer.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling.Umlage;

namespace Telrovik.DataMigrationLayer.TableMigrators.Umlagen
{
    [System.ComponentModel.DisplayName("KTr-zu-KTr-Umlage")]
    internal class KTrKTrUmlageMigrator : UmlageMigrator<KTrKTrUmlage>
    {
        public KTrKTrUmlageMigrator(DataMigrator migrator)
            : base(migrator) { }

        protected override int UmlagenArt => 3;

        protected override IEnumerable<string> AllowedBasistabelles
        {
            get { return base.AllowedBasistabelles.Concat(new[] { "tblUmlagenSchlüssel" }); }
        }

        protected override IEnumerable<string> AllowedSchlüsselarts
        {
            get { return base.AllowedSchlüsselarts.Concat(new[] { "Kapazität" }); }
        }

        public override IEnumerable<CheckError> GetErrors()
        {
            // The bookable source check runs first, followed by the two table-specific checks
            // below.
            return base.GetErrors()
                .Concat(CheckBaseReferenceBebuchbar<KostenträgerMigrator>("Quellkostenträger", KostenträgerMigrator.BaseNumber, "Quellkostenträger"))
                .Concat(GetInvalidKostenträgers())
                .Concat(GetSourceTargetDuplicates());
        }

        private IEnumerable<CheckError> GetInvalidKostenträgers()
        {
            // Reports allocations of this kind whose Basistabelle is tblUmlagenSchlüssel and whose
            // target An matches no Kostenträger other than the base number. A target equal to the
            // base number is therefore reported as nonexistent.
            return GetDatabaseRows(@"SELECT " + TableName + @".UmlagenNr, An FROM " + TableName +
                                  @" JOIN tblUmlagenSchlüssel ON tblUmlagenSchlüssel.UmlagenNr = " + TableName + @".UmlagenNr " +
                                  $@"WHERE UmlagenArt = {UmlagenArt} " +
                                  @"AND Basistabelle = 'tblUmlagenSchlüssel' AND NOT EXISTS(SELECT 1 FROM" +
                                  $@" tblKostenträger WHERE KTrNr != '{KostenträgerMigrator.BaseNumber}' AND KTrNr = tblUmlagenSchlüssel.An)")
                .Select(e => new CheckError(e["UmlagenNr"], $"Der angegebene Kostenträger {e["An"]} existiert nicht."));
        }

        private IEnumerable<CheckError> GetSourceTargetDuplicates()
        {
            // Matches each target row to its allocation on UmlagenNr alone and reports it when the
            // target An equals Quellkostenträger. The attached RemoveTargetFromUmlage solution
            // lets the self-reference be removed.
            return GetDatabaseRows(@"SELECT " + TableName + @".UmlagenNr, " + TableName +
                                   @".Quellkostenträger FROM " + TableName + @" JOIN tblUmlagenSchlüssel ON " + TableName +
                                   @".UmlagenNr = tblUmlagenSchlüssel.UmlagenNr WHERE tblUmlagenSchlüssel.An = " + TableName + @".Quellkostenträger")
                .Select(e => new CheckError<Solutions.RemoveTargetFromUmlage>(
                    $"{e["UmlagenNr"]} (Kostenträger {e["Quellkostenträger"]})",
                    "Der Quellkostenträger ist in der Liste der Kostenträger enthalten, auf die verteilt werden soll."));
        }

        private IDictionary<string, Kostenträger> Kostenträgers
        {
            get
            {
                // The dictionary is built on first access and cached under the property name.
                // Building it throws if two Kostenträger share a Nummer.
                return GetLazy(() =>
                {
                    return Context.Set<Kostenträger>().ToDictionary(k => k.Nummer);
                }, nameof(Kostenträgers));
            }
        }

        public override void ApplyValues(KTrKTrUmlage obj, IDictionary<string, object> data)
        {
            // Only allocations without a distribution key take their targets from the explicit
            // list in tblUmlagenSchlüssel.
            if (!obj.VerteilungsschlüsselId.HasValue)
            {
                // An existing target list is kept and extended; a new list is created only when
                // there is none.
                if (obj.Kostenträger == null)
                    obj.Kostenträger = new List<Kostenträger>();
                // The query is parameterized by the row's UmlagenNr and returns one row per
                // target.
                foreach (var row in GetDatabaseRows("SELECT An FROM tblUmlagenSchlüssel WHERE UmlagenNr = @umlagenNr", ("@umlagenNr", SqlDbType.Int, data["UmlagenNr"])))
                {
                    Kostenträger kostenträger;
                    // An unknown target number throws a DataException and stops the migration
                    // instead of skipping the target.
                    if (!Kostenträgers.TryGetValue(row["An"].To<string>(), out kostenträger))
                    {
                        throw new DataException(
                            $"Der Kostenträger mit der Nummer {row["An"]} konnte nicht gefunden werden beim Migrieren der KTr-KTr-Umlage.");
                    }
                    obj.Kostenträger.Add(kostenträger);
                }
            }
            obj.QuelleId = Kostenträger[data["Quellkostenträger"].To<string>()].Id;
        }

        protected override int GetVerteilungsschlüsselId(string schlüsselArt)
        {
            // Targets are cost objects, so the key name is resolved in
            // Kostenträgerverteilungsschlüssel.
            return Kostenträgerverteilungsschlüssel[schlüsselArt];
        }
    }
}
