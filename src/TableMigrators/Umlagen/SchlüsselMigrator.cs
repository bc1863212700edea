/*
 * Migrates allocation keys from tblSchlüssel into cost-centre or cost-object key entities, and
 * checks the source data before migration. GetErrors combines two kinds of result: a notice for
 * keys that no allocation uses, and an error for each key row whose target is not a current,
 * bookable cost centre or cost object. MigrateTable groups the key rows by key name and target
 * kind. MigrateOne then builds one entity per group, resolving target numbers to ids through
 * lazily loaded dictionaries, and queues it with LazyAdd. LazyFinish runs once all groups are
 * queued.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;

using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling;
using Telrovik.DataModels.Controlling.Umlage;
using Telrovik.Utils;

using static System.Convert;

namespace Telrovik.DataMigrationLayer.TableMigrators.Umlagen
{
    [DisplayName("Umlagen-Basisschlüssel")]
    [RequiresMigrator(typeof(KostenstelleMigrator), typeof(KostenträgerMigrator))]
    internal class SchlüsselMigrator : TableMigrator
    {
        /// <summary>
        /// UmlagenArt 1 maps to Kostenstelle, and every other allocation type maps to Kostenträger,
        /// both in the queries and in the row mapping.
        /// </summary>
        protected enum Target
        { 
            Kostenstelle,
            Kostenträger
        }

        public SchlüsselMigrator(DataMigrator migrator) : base(migrator)
        {

        }

        protected override string KeyField => "LfdNr";
        protected override string TableName => "tblSchlüssel";

        /// <summary>
        /// Unused-key notices come before the invalid-target errors in the returned sequence.
        /// </summary>
        public override IEnumerable<CheckError> GetErrors()
        {
            return GetUnusedKeys().Concat(GetInvalidTargets());
        }

        private IEnumerable<CheckError> GetInvalidTargets()
        {
            // A key used by allocations of both kinds is checked against both tables, so its
            // target can be reported for the table it does not belong to. A target fails if it is
            // missing, not current, not of Typ 'b' (compared case-insensitively) or equal to that
            // table's base number. GROUP BY reports each combination of type, key and target once.
            return GetDatabaseRows(
                @"SELECT UmlagenArt, tblSchlüssel.SchlüsselArt, tblSchlüssel.An
            FROM tblSchlüssel
                JOIN tblUmlagenSchlüssel on tblUmlagenSchlüssel.SchlüsselArt = tblSchlüssel.SchlüsselArt
                JOIN tblUmlagen ON tblUmlagen.UmlagenNr = tblUmlagenSchlüssel.UmlagenNr
            WHERE
                (tblUmlagen.UmlagenArt = 1 AND NOT EXISTS (
                    SELECT KStNr FROM tblKostenstellen WHERE KStNr = tblSchlüssel.An AND LOWER(Typ) = 'b' AND Aktuell = 1 AND KStNr != @kStAll
                )) OR
                (tblUmlagen.UmlagenArt IN (2, 3) AND NOT EXISTS (
                    SELECT KTrNr FROM tblKostenträger WHERE KTrNr = tblSchlüssel.An AND LOWER(Typ) = 'b' AND Aktuell = 1 AND KTrNr != @kTrAll
                ))
            GROUP BY UmlagenArt, tblSchlüssel.SchlüsselArt, tblSchlüssel.An", 
                ("@kStAll", SqlDbType.VarChar, KostenstelleMigrator.BaseNumber),
                ("@kTrAll", SqlDbType.VarChar, KostenträgerMigrator.BaseNumber))
                    .Select(e => new
                    {
                        Target = ConvertExtensions.To<int>(e["UmlagenArt"]) == 1 ? Target.Kostenstelle : Target.Kostenträger,
                        Schlüssel = ConvertExtensions.To<string>(e["SchlüsselArt"]),
                        Nummer = ConvertExtensions.To<string>(e["An"])
                    })
                    .Select(e => new CheckError(e.Schlüssel, $"Das angegebene Ziel {e.Target} '{e.Nummer}' ist nicht vorhanden, nicht aktuell oder nicht bebuchbar."));
        }

        /// <summary>
        /// GROUP BY gives one notice per key name, even when the key has several target rows.
        /// </summary>
        private IEnumerable<CheckError> GetUnusedKeys()
        {
            return GetDatabaseRows(
                @"SELECT SchlüsselArt FROM tblSchlüssel
            WHERE NOT EXISTS (SELECT SchlüsselArt FROM tblUmlagenSchlüssel WHERE tblUmlagenSchlüssel.SchlüsselArt = tblSchlüssel.SchlüsselArt) GROUP BY SchlüsselArt")
                .Select(e => new CheckError(e["SchlüsselArt"], "HINWEIS: Der Umlagenschlüssel wird in keiner Umlage verwendet. Er wird nicht migriert, da nicht eindeutig festgestellt werden kann, welches Ziel (Kostenstelle/Kostenträger) angegeben ist. Die Migration kann trotzdem ausgeführt werden."));
        }

        /// <summary>
        /// Does nothing here.
        /// </summary>
        public override void PostMigrate(IProgress<double> progress = null)
        {

        }

        public override void MigrateTable(IProgress<double> progress = null)
        {
            // Each key is joined once per distinct target that its allocations use (type 1 cost
            // centres, types 2 and 3 cost objects), so a key used by both a cost-centre and a
            // cost-object allocation yields two groups and is migrated twice, once per target. Keys
            // no allocation uses drop out of the join here, matching the notice from GetUnusedKeys.
            var groups = GetDatabaseRows(
                @"SELECT tblSchlüssel.LfdNr, Art.UmlagenArt, tblSchlüssel.SchlüsselArt, tblSchlüssel.An, tblSchlüssel.Aufteilung, tblSchlüssel.Bemerkung, tblSchlüssel.ÄnderungsDatum, tblSchlüssel.ÄnderungsUser FROM tblSchlüssel
                    JOIN (SELECT DISTINCT CASE WHEN UmlagenArt = 1 THEN 1 ELSE 2 END AS UmlagenArt, SchlüsselArt FROM tblUmlagenSchlüssel JOIN tblUmlagen ON tblUmlagen.UmlagenNr = tblUmlagenSchlüssel.UmlagenNr) Art ON Art.SchlüsselArt = tblSchlüssel.SchlüsselArt")
                .GroupBy(r => new { Name = ConvertExtensions.To<string>(r["SchlüsselArt"]), Typ = ConvertExtensions.To<int>(r["UmlagenArt"]) == 1 ? Target.Kostenstelle : Target.Kostenträger });

            // With no groups, total is 0 but the loop never runs, so no division happens and only
            // the final Report(1) is sent.
            var total = (double)groups.Count();
            var count = 0;

            foreach (var i in groups)
            {
                // The group's rows become the key's values, one value per target number in An.
                MigrateOne(i.Key.Name, i.Key.Typ, i);

                if (progress != null)
                    progress.Report(++count / total);
            }

            LazyFinish(true);

            if (progress != null)
                progress.Report(1);
        }

        /// <summary>
        /// Number-to-id maps are built on first use and cached by GetLazy under the property name.
        /// ToDictionary throws if a Nummer occurs twice. A target number that is missing from a map
        /// makes the lookup in MigrateOne throw.
        /// </summary>
        private IDictionary<string, int> Kostenstelles => GetLazy(() => Context.Set<Kostenstelle>().ToDictionary(k => k.Nummer, k => k.Id), nameof(Kostenstelles));
        private IDictionary<string, int> Kostenträgers => GetLazy(() => Context.Set<Kostenträger>().ToDictionary(k => k.Nummer, k => k.Id), nameof(Kostenträgers));

        /// <summary>
        /// Single throws unless tblCISSystem holds exactly one row. The year becomes the base year
        /// of every migrated key.
        /// </summary>
        protected short SysYear => GetLazy(() => ConvertExtensions.To<short>(GetDatabaseRows(
            @"SELECT sysJahr FROM tblCISSystem")
            .Single()["sysJahr"]), nameof(SysYear));

        /// <summary>
        /// Both cases build the same shape: the key name also serves as Einheit, the key uses the
        /// system year as its base year, and each source row gives one value of target id and
        /// share.
        /// </summary>
        private void MigrateOne(string name, Target target, IEnumerable<IDictionary<string, object>> values)
        {
            if (values == null)
                throw new System.ArgumentNullException(nameof(values));

            switch (target)
            {
                case Target.Kostenstelle:
                    var ks = new Kostenstellenschlüssel()
                    {
                        Name = name,
                        Einheit = name,
                        BasisType = BasisType.BasisJahr,
                        BasisYear = SysYear,
                        Schlüsselwerte = new Collection<Kostenstellenwert>(values.Select(i => new Kostenstellenwert()
                        {
                            ZielId = Kostenstelles[ConvertExtensions.To<string>(i["An"])],
                            Wert = GetDecimal(i["Aufteilung"])
                        }).ToList())
                    };

                    // Change data is taken from the first row of the group only. ÄnderungsDatum
                    // and ÄnderungsUser on the other rows are ignored.
                    SetChangeData(values.First(), ks);

                    LazyAdd(ks, true);
                    break;
                case Target.Kostenträger:
                    var kt = new Kostenträgerschlüssel()
                    {
                        Name = name,
                        Einheit = name,
                        BasisType = BasisType.BasisJahr,
                        BasisYear = SysYear,
                        Schlüsselwerte = new Collection<Kostenträgerwert>(values.Select(i => new Kostenträgerwert()
                        {
                            ZielId = Kostenträgers[ConvertExtensions.To<string>(i["An"])],
                            Wert = GetDecimal(i["Aufteilung"])
                        }).ToList())
                    };

                    SetChangeData(values.First(), kt);

                    LazyAdd(kt, true);
                    break;
                default:
                    // Only reachable if the enum gains a member, because MigrateTable only
                    // produces the two handled targets.
                    throw new System.ArgumentOutOfRangeException(nameof(target));
            }
        }

        /// <summary>
        /// Hides the base GetDecimal with a version that goes through double before decimal.
        /// </summary>
        protected new virtual decimal GetDecimal(object input)
        {
            // Rounds to 4 places with Math.Round's default to-even midpoint rule. For example,
            // 0.123456 becomes 0.1235, while 0.12345 becomes 0.1234.
            return System.Math.Round(ToDecimal(ConvertExtensions.To<double>(input)), 4);
        }
    }
}
