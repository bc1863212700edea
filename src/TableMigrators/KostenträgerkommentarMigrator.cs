/*
 * Migrates tblKommentarKTr rows into Kostenträgerkommentar objects, each tied to a Kostenträger
 * found by KTrNr in the base class and to a Kostenstelle found here by KStNr. Because the same
 * Kostenträger can carry one comment per Kostenstelle, KStNr is added to the key fields and the
 * error key. The checks require a filled and existing KStNr and reject comments on a Kostenstelle
 * whose Typ is not 'b'. The RequiresMigrator attribute lists both referenced migrators.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Telrovik.DataModels;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling;
using Telrovik.DataModels.Controlling.Finanzcontrolling;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [DisplayName("Kostenträgerkommentar")]
    [RequiresMigrator(typeof(KostenträgerMigrator), typeof(KostenstelleMigrator))]
    class KostenträgerkommentarMigrator : BaseObjectKommentarMigrator<Kostenträgerkommentar, DataModels.Business.Kostenträger, KostenträgerMigrator>
    {
        public KostenträgerkommentarMigrator(DataMigrator migrator)
            : base(migrator)
        { }

        protected override string ParentObjField => "KTrNr";

        protected override string ParentObjName => "Kostenträger";

        protected override string TableName => "tblKommentarKTr";

        protected override string[] GetKeyFields()
        {
            // Rows that differ only in KStNr count as separate keys.
            return base.GetKeyFields()
                .Concat(new[] { "KStNr" })
                .ToArray();
        }

        protected override object GetErrorKey(IDictionary<string, object> row)
        {
            // For a base key "4711" and KStNr 100 this gives "4711, Kostenstelle 100"; a null base
            // key becomes empty text, giving ", Kostenstelle 100".
            return base.GetErrorKey(row)?.ToString() + $", Kostenstelle {row["KStNr"]}";
        }

        public override IEnumerable<CheckError> GetErrors()
        {
            return base.GetErrors()
                .Concat(CheckRequiredFields("KStNr"))
                .Concat(CheckReference<KostenstelleMigrator>("Kostenstelle"))
                .Concat(GetKommentarOnKStNotBebuchbar());
        }

        private IEnumerable<CheckError> GetKommentarOnKStNotBebuchbar()
        {
            var table = GetMigratorTable<KostenstelleMigrator>();
            var refName = typeof(KostenstelleMigrator).GetCustomAttribute<DisplayNameAttribute>().DisplayName;
            // The EXISTS subquery matches the comment's KStNr against the Kostenstelle migrator's
            // table and flags rows whose Typ there is anything but 'b', in any case.
            return SelectWhere($"EXISTS(SELECT * FROM {table} WHERE {table}.KStNr = {TableName}.KStNr AND LOWER({table}.Typ) != 'b')", GetKeyFields())
                .Select(r => new CheckError(GetErrorKey(r), $"Es existiert ein {refName} für das {refName}-Objekt, obwohl es nicht bebuchbar ist."));
        }

        /// <summary>
        /// Nummer-to-Id map of stored Kostenstellen, built once through GetLazy under this name;
        /// ToDictionary throws on a duplicate Nummer.
        /// </summary>
        private IDictionary<string, int> Kostenstellen => GetLazy(
            () => Context
                .Set<Kostenstelle>()
                .ToDictionary(o => o.Nummer, o => o.Id),
            nameof(Kostenstellen)
        );

        public override Kostenträgerkommentar MigrateOne(IDictionary<string, object> row, int parentId, (BasisType, short) basis)
        {
            return new Kostenträgerkommentar
            {
                BasisType = basis.Item1,
                BasisYear = basis.Item2,
                Bemerkung = Cast<string>(row["Bemerkung"]),
                Beschreibung = Cast<string>(row["Beschreibung"]),
                KostenstelleId = Kostenstellen[Cast<string>(row["KStNr"])],
                KostenträgerId = parentId
            };
        }
    }
}
