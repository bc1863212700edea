/*
 * Converts the percentage rows (SchlüsselArt '%') of tblVerteilungsschlüssel into
 * Verteilungsschlüssel entities. GetErrors checks the optional source and target references and
 * reports rows that have neither or both of a cost-center and a cost-object target. MigrateTable
 * groups the rows by source cost center, source cost object and target kind. It builds one
 * Kostenstellenschlüssel or Kostenträgerschlüssel per group with one value per row, names the key
 * after its source, and hands it to LazyAdd before a final LazyFinish. The Kostenstelle and
 * Kostenträger lookups are cached lazily as small id, number and name records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling;
using Telrovik.DataModels.Controlling.Umlage;

namespace Telrovik.DataMigrationLayer.TableMigrators.Umlagen
{
    [System.ComponentModel.DisplayName("Umlagen-Verteilungsschlüssel (%)")]
    internal class ProzentSchlüsselMigrator : SchlüsselMigrator
    {
        public ProzentSchlüsselMigrator(DataMigrator migrator)
            : base(migrator) { }

        protected override string KeyField => "SchlüsselNr";

        protected override string TableName => "tblVerteilungsschlüssel";

        public override IEnumerable<CheckError> GetErrors()
        {
            return
                CheckOptionalBaseReference<KostenstelleMigrator>("Quelle (Kostenstelle)", KostenstelleMigrator.BaseNumber, "VonKSt", false)
                    .Concat(
                        CheckOptionalBaseReference<KostenträgerMigrator>("Quelle (Kostenträger)", KostenträgerMigrator.BaseNumber, "VonKTr", false))
                    .Concat(
                        CheckOptionalBaseReference<KostenstelleMigrator>("Ziel (Kostenstelle)", KostenstelleMigrator.BaseNumber, "AnKSt", false))
                    .Concat(
                        CheckOptionalBaseReference<KostenträgerMigrator>("Ziel (Kostenträger)", KostenträgerMigrator.BaseNumber, "AnKTr", false))
                    .Concat(
                        GetErrors(_ => "Es wurde weder eine Kostenstelle noch ein Kostenträger als Ziel angegeben.",
                            "SchlüsselArt = '%' AND AnKSt IS NULL AND AnKTr IS NULL"))
                    .Concat(
                        GetErrors(_ => "Es wurde sowohl Kostenstelle als auch Kostenträger als Ziel angegeben.",
                            "SchlüsselArt = '%' AND AnKSt IS NOT NULL AND AnKTr IS NOT NULL"));
        }

        /// <summary>
        /// Only the id, number and name are cached, not the entities. The constructor rejects a
        /// null number or name, so a single entity with a null Name makes building the whole cache
        /// throw.
        /// </summary>
        private class BaseObjectData
        {
            public BaseObjectData(int id, string nummer, string name)
            {
                Id = id;
                Nummer = nummer ?? throw new ArgumentNullException(nameof(nummer));
                Name = name ?? throw new ArgumentNullException(nameof(name));
            }

            public int Id { get; }

            public string Nummer { get; }

            public string Name { get; }
        }

        private IDictionary<string, BaseObjectData> Kostenstelles
        {
            get
            {
                return GetLazy(() =>
                {
                    // Keyed by Nummer; ToDictionary throws if two cost centers share a number.
                    return Context.Set<Kostenstelle>()
                        .ToDictionary(k => k.Nummer, k => new BaseObjectData(k.Id, k.Nummer, k.Name));
                }, nameof(Kostenstelles));
            }
        }

        private IDictionary<string, BaseObjectData> Kostenträgers
        {
            get
            {
                return GetLazy(() =>
                {
                    return Context.Set<Kostenträger>()
                        .ToDictionary(k => k.Nummer, k => new BaseObjectData(k.Id, k.Nummer, k.Name));
                }, nameof(Kostenträgers));
            }
        }

        public override void MigrateTable(IProgress<double> progress = null)
        {
            // The anonymous key gives value equality, so rows with the same sources and target
            // kind form one group. For example, two rows with VonKSt "100" and targets AnKSt "200"
            // and "300" become one Kostenstellenschlüssel with two values. GetTarget runs for each
            // row while grouping, so an invalid row throws here.
            var values = GetDatabaseRows(@"SELECT * FROM tblVerteilungsschlüssel WHERE SchlüsselArt = '%'")
                .GroupBy(s => new
                {
                    SourceKStNr = s["VonKSt"].To<string>(),
                    SourceKTrNr = s["VonKTr"].To<string>(),
                    Target = GetTarget(s)
                });
            // total is a double, so the progress ratio uses floating division. With no groups the
            // loop never runs and no division happens.
            double total = values.Count();
            var processed = 0;
            foreach (var grp in values)
            {
                Verteilungsschlüssel schlüssel;
                switch (grp.Key.Target)
                {
                    case Target.Kostenstelle:
                        // Each Wert passes through the GetDecimal override below, which turns a
                        // fraction into a percentage.
                        schlüssel = new Kostenstellenschlüssel
                        {
                            Schlüsselwerte = grp.Select(v => new Kostenstellenwert
                            {
                                Bemerkung = v["Bemerkung"].To<string>(),
                                Wert = GetDecimal(v["Aufteilung"]),
                                ZielId = Kostenstelles[v["AnKSt"].To<string>()].Id
                            }).ToList<Kostenstellenwert>()
                        };
                        break;
                    case Target.Kostenträger:
                        schlüssel = new Kostenträgerschlüssel
                        {
                            Schlüsselwerte = grp.Select(value =>
                            {
                                return new Kostenträgerwert()
                                {
                                    Bemerkung = value["Bemerkung"].To<string>(),
                                    Wert = GetDecimal(value["Aufteilung"]),
                                    ZielId = Kostenträgers[value["AnKTr"].To<string>()].Id
                                };
                            }).ToList()
                        };
                        break;
                    default:
                        // GetTarget returns only the two cases above, so this branch guards any
                        // other enum value.
                        throw new ArgumentOutOfRangeException();
                }

                // When VonKSt is non-empty, the cost-center source wins, even if VonKTr is also
                // set.
                var sourceData = !string.IsNullOrEmpty(grp.Key.SourceKStNr)
                    ? Kostenstelles[grp.Key.SourceKStNr]
                    : Kostenträgers[grp.Key.SourceKTrNr];

                // The key name is the source number and name, e.g. Nummer "100" and Name
                // "Verwaltung" give "100 Verwaltung".
                schlüssel.Name = $"{sourceData.Nummer} {sourceData.Name}";
                schlüssel.Einheit = "%";
                schlüssel.BasisType = BasisType.Variable;
                schlüssel.BasisYear = SysYear;

                // Change data comes from the first row of the group only.
                SetChangeData(grp.First(), schlüssel);

                // The casts select the typed LazyAdd overload. The final throw cannot be reached
                // after the switch, which assigns only these two types.
                var kStSchl = schlüssel as Kostenstellenschlüssel;
                if (kStSchl != null)
                {
                    LazyAdd(kStSchl);
                }
                else
                {
                    var kTrSchl = schlüssel as Kostenträgerschlüssel;
                    if (kTrSchl != null)
                    {
                        LazyAdd(kTrSchl);
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }

                // Reports a value between 0 and 1, e.g. 0.75 after the third of four groups.
                progress?.Report(++processed / total);
            }

            LazyFinish();
        }

        /// <summary>
        /// Percentage keys need no post-migration step.
        /// </summary>
        public override void PostMigrate(IProgress<double> progress = null) { }

        private Target GetTarget(IDictionary<string, object> data)
        {
            // Null and empty strings both count as no target.
            var isKs = !string.IsNullOrEmpty(data["AnKSt"].To<string>());
            var isKt = !string.IsNullOrEmpty(data["AnKTr"].To<string>());
            if (isKs && !isKt)
                return Target.Kostenstelle;
            // The non-short-circuit & gives the same result as && here, because both operands are
            // plain bools.
            if (!isKs & isKt)
                return Target.Kostenträger;
            // Reached when both targets or neither target is set, although the message names only
            // the case of both.
            throw new InvalidOperationException(
                "Das Ziel eines Verteilungsschlüssel ist sowohl auf Kostenstelle als auch auf Kostenträger festgelegt.");
        }

        protected override decimal GetDecimal(object input)
        {
            // Multiplies the stored share by 100 before the base conversion, e.g. 0.25 becomes 25.
            return base.GetDecimal(input.To<double>() * 100);
        }
    }
}
