/*
 * Groups the rows of tblSaisonkurven by Bezeichnung into one Saisonkurve per name, with one
 * SaisonkurveVerteilung per MonatNr. Each monthly share is stored as a reduced fraction of the
 * curve's total. GetErrors reports curves whose shares do not add up to 100. MigrateTable rejects
 * the same case by throwing.
 */
using Telrovik.DataModels.Business;
using Telrovik.Migrator;
using Telrovik.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators {

    [DisplayName("Saisonkurve")]
    internal class SaisonkurveMigrator : TableMigrator {

        /// <summary>
        /// Rows with either of these names are skipped in MigrateTable but are still counted by the
        /// sums in GetErrors.
        /// </summary>
        public const string LinearName = "linear";
        public const string IndividuellName = "individuell";

        public SaisonkurveMigrator(DataMigrator migrator) : base(migrator) {
        }

        protected override string TableName => "tblSaisonkurven";
        protected override string KeyField => "Bezeichnung";

        public override IEnumerable<CheckError> GetErrors() {
            // Die Verteilung aller Saisonkurven soll zusammen 100% betragen.
            var sumTooLowErrors = GetDatabaseRows("SELECT [Bezeichnung], SUM([Verteilung]) AS 'Verteilung' FROM tblSaisonkurven GROUP BY [Bezeichnung] HAVING SUM([Verteilung]) < 100")
                .Select(row => GetError(row, $"Die Summe aller Verteilungen ergibt nur {row["Verteilung"]:F2}% statt der erforderlichen 100%."));
            // Die Verteilung ist zwar möglich, die Saisonkurve ist aber trotzdem falsch.
            var sumTooHighErrors = GetDatabaseRows("SELECT [Bezeichnung], SUM([Verteilung]) AS 'Verteilung' FROM tblSaisonkurven GROUP BY [Bezeichnung] HAVING SUM([Verteilung]) > 100")
                .Select(row => GetError(row, $"Die Summe aller Verteilungen ergibt mehr als 100%."));
            return sumTooLowErrors.Concat(sumTooHighErrors);
        }

        public override void PostMigrate(IProgress<double> progress = null) {
        }

        /// <summary>
        /// Data holds the first row seen for the name, which supplies the change data. Verteilungen
        /// maps month numbers to shares.
        /// </summary>
        class SaisonkurvePackage {
            public IDictionary<string, object> Data { get; set; }
            public IDictionary<int, SaisonkurveVerteilungPackage> Verteilungen { get; set; }
        }

        class SaisonkurveVerteilungPackage {
            public IDictionary<string, object> Data { get; set; }
            public decimal Verteilung { get; set; }
        }

        public override void MigrateTable(IProgress<double> progress = null) {
            var saisonkurven = new Dictionary<string, SaisonkurvePackage>();

            // Rows with an empty name, a reserved name or a zero share are skipped, so they create
            // no curve and no month.
            foreach (var row in Select()) {
                string name = Cast<string>(row[KeyField]);
                decimal value = GetDecimal(row["Verteilung"]);

                // "linear" ist ein reserviertes Wort für Saisonkurven gleichmäßiger Verteilung, kann also vom Anwender nicht verwendet werden.
                // Falls es doch vorkommt... ignorieren.
                // Auch individuelle Verteilungen (für Timeslices) werden ignoriert.
                if (string.IsNullOrEmpty(name) || name == LinearName || name == IndividuellName || value == 0)
                    continue;

                if (!saisonkurven.ContainsKey(name))
                    saisonkurven.Add(name, new SaisonkurvePackage() { Data = row, Verteilungen = new Dictionary<int, SaisonkurveVerteilungPackage>() });

                // A non-numeric MonatNr makes int.Parse throw. A month that appears twice for the
                // same curve makes Add throw.
                saisonkurven[name].Verteilungen.Add(int.Parse(Cast<string>(row["MonatNr"])), new SaisonkurveVerteilungPackage() { Data = row, Verteilung = value });
            }

            foreach (var package in saisonkurven) {
                var sum = package.Value.Verteilungen.Sum(v => v.Value.Verteilung);
                // The sum must be exactly 100, and only after the skipped rows are removed. A
                // single failing curve stops the whole table.
                if (sum != 100) throw new ArgumentOutOfRangeException($"Die Summe aller Verteilungen der Saisonkurve {package.Key} ergibt nicht 100%. Bitte korrigieren Sie die Verteilungen.");

                var saisonkurve = new Saisonkurve() { Name = package.Key };
                SetChangeData(package.Value.Data, saisonkurve);
                Context.Set<Saisonkurve>().Add(saisonkurve);

                foreach (var verteilungPackage in package.Value.Verteilungen) {
                    // Shares are scaled by 100 and truncated. Since the sum is 100, the
                    // denominator is always 10000. For example, 25 gives 2500/10000, which is
                    // reduced by 2500 to 1/4, while 8.333 gives 833/10000.
                    int zähler = (int)(verteilungPackage.Value.Verteilung * 100);
                    int nenner = (int)(sum * 100);

                    int ggt = GetGrößterGemeinsamerTeiler(zähler, nenner);

                    var saisonkurvenVerteilung = new SaisonkurveVerteilung() { Monat = verteilungPackage.Key, Anteil = new Fraction(zähler / ggt, nenner / ggt) };
                    // The first month of a curve creates the collection, and later months are
                    // added to it.
                    if (saisonkurve.Verteilungen == null)
                        saisonkurve.Verteilungen = new System.Collections.ObjectModel.Collection<SaisonkurveVerteilung>() { saisonkurvenVerteilung };
                    else
                        saisonkurve.Verteilungen.Add(saisonkurvenVerteilung);
                }
            }
            // Saving happens only after all curves are built. If an earlier throw occurs, this
            // method has saved nothing.
            Context.SaveChanges();
        }

        /// <summary>
        /// This is the Euclidean algorithm. For example, (2500, 10000) becomes (10000, 2500) and
        /// then (2500, 0), which returns 2500. A numerator of 0 returns the denominator, giving
        /// 0/1.
        /// </summary>
        int GetGrößterGemeinsamerTeiler(int zähler, int nenner) {
            int a = zähler, b = nenner, t;
            while (b != 0) {
                t = a % b;
                a = b;
                b = t;
            }
            return a; // This is the GCD
        }
    }
}
