/*
 * Migrates article planning rows whose Belegnr carries a type prefix into typed article bookings,
 * checked beforehand by a chain of reference and range checks. MigrateTable loads number-to-Id
 * maps for articles, cost types, cost centers, cost carriers and projects, then turns each row
 * into a booking through GetNewBuchung and the article overload of GetNewObject. When reversals
 * are allowed it runs two passes: originals first, recorded by source key in a dictionary, then
 * reversal rows, which look up their original there to set StorniertId.
 */
using Telrovik.DataMigrationLayer.Extensions;
using Telrovik.DataMigrationLayer.Solutions;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling.Finanzcontrolling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators.Buchungen
{
    abstract class ArtikelbuchungMigrator<T> : BuchungMigrator<T> where T : Planungsbuchung, IArtikelbuchung, new()
    {
        public ArtikelbuchungMigrator(DataMigrator migrator) : base(migrator) { }

        protected override string TableName { get => "tblArtikelplanung"; }
        protected override string KeyField { get => "lfdNr"; }
        /// <summary>
        /// With Prefix "Abc" the filter is Belegnr LIKE 'Abc %', matching document numbers that
        /// start with the prefix followed by a space.
        /// </summary>
        protected override string WhereCondition { get => "Belegnr LIKE '" + Prefix + " %'"; }

        protected abstract string Prefix { get; }
        protected override bool RequiresArtikelplanung => true;
        /// <summary>
        /// When false, MigrateTable takes all matching rows in one pass and sets no StorniertId.
        /// </summary>
        protected virtual bool CanStorno => true;

        /// <summary>
        /// Lists its own checks rather than extending base.GetErrors, adding the Artikel reference
        /// to the cost object checks.
        /// </summary>
        public override IEnumerable<CheckError> GetErrors()
        {
            return GetUnbebuchbare()
                .Concat(CheckBaseReference<KostenartMigrator>("Kostenart", KostenartMigrator.BaseNumber))
                .Concat(CheckBaseReference<KostenstelleMigrator>("Kostenstelle", KostenstelleMigrator.BaseNumber))
                .Concat(CheckOptionalBaseReference<KostenträgerMigrator>("Kostenträger", KostenträgerMigrator.BaseNumber, allowEmpty: false))
                .Concat(CheckOptionalBaseReference<ProjektMigrator>("Projekt", ProjektMigrator.BaseNumber, allowEmpty: false))
                .Concat(CheckReference<ArtikelMigrator>("Artikel"))
                .Concat(GetInvalidPeriode())
                .Concat(GetOutsideProjectTerm())
                .Concat(CheckOptionalReference<PlanstandMigrator>("Planstand", "Belegdatum", allowEmpty: false))
                .Concat(GetInvalidPriority());
        }

        public override void MigrateTable(IProgress<double> progress = null)
        {
            Dictionary<int, T> buchungen = new Dictionary<int, T>();

            // ToDictionary throws on a duplicate Nummer; a source number missing from these maps
            // makes the indexers in GetNewBuchung throw KeyNotFoundException.
            var artikel = Context.Set<Artikel>().ToDictionary(a => a.Nummer, a => a.Id);
            var kostenarten = Context.Set<Kostenart>().ToDictionary(k => k.Nummer, k => k.Id);
            var kostenstellen = Context.Set<Kostenstelle>().ToDictionary(k => k.Nummer, k => k.Id);
            var kostenträger = Context.Set<Kostenträger>().ToDictionary(k => k.Nummer, k => k.Id);
            var projekte = Context.Set<Projekt>().ToDictionary(k => k.Nummer, k => k.Id);

            // Empty or null KTrNr and ProjektNr give null Ids, while ArtikelNr, KArtNr and KStNr
            // are always looked up and must exist in the maps.
            T GetNewBuchung(IDictionary<string, object> data)
            {
                var desc = GetSplitText(data["Text"]?.ToString());
                int artikelId = artikel[(string)data["ArtikelNr"]];
                
                string kArtNr = Cast<string>(data["KArtNr"]);
                int kArtId = kostenarten[kArtNr];
                
                string kStNr = Cast<string>(data["KStNr"]);
                int kStId = kostenstellen[kStNr];
                
                string kTrNr = Cast<string>(data["KTrNr"]);
                int? ktrId = string.IsNullOrEmpty(kTrNr) ? null : (int?)kostenträger[kTrNr];
                
                string projektNr = Cast<string>(data["ProjektNr"]);
                int? projId = string.IsNullOrEmpty(projektNr) ? null : (int?)projekte[projektNr];

                return GetNewObject(data, desc, artikelId, kArtId, kStId, ktrId, projId);
            }

            PrepareKostenartArtikelplanung(kostenarten);

            // Parenthesised so the appended AND filters apply to the whole condition: A OR B would
            // otherwise become A OR (B AND StornoVon IS NULL).
            string whereCondition = !String.IsNullOrEmpty(WhereCondition) ? "(" + WhereCondition + ")" : "";

            int count = 0;
            // Counted over both passes, so with 200 rows the 50th reports 0.25 and the last 1;
            // converting to double keeps the division fractional.
            var numItems = Convert.ToDouble(SelectWhere(WhereCondition, "COUNT(*) AS count").Single()["count"]);

            string firstPassCondition = whereCondition;
            if (CanStorno)
            {
                firstPassCondition += " AND StornoVon IS NULL";
            }

            using (Context.AsUntracked())
            {
                foreach (var data in SelectWhere(firstPassCondition))
                {
                    T p = GetNewBuchung(data);

                    // Keyed by the source lfdNr so the second pass can find originals; a repeated
                    // key throws ArgumentException.
                    buchungen.Add((int)data[KeyField], p);
                    LazyAdd(p, detach: false);

                    progress?.Report(++count / numItems);
                }

                // Entities stay attached when a reversal pass follows, since that pass reads their
                // Id through the dictionary.
                LazyFinish(detach: !CanStorno);
            }

            if (CanStorno)
            {
                using (Context.AsUntracked())
                {
                    foreach (var data in SelectWhere(whereCondition + " AND StornoVon IS NOT NULL"))
                    {
                        T p = GetNewBuchung(data);

                        // .Value cannot fail because the query excludes null StornoVon; an
                        // original absent from the first pass makes the dictionary lookup throw.
                        int stornoVon = Cast<int?>(data["StornoVon"]).Value;
                        int originalBuchungId = buchungen[stornoVon].Id;

                        p.StorniertId = originalBuchungId;
                        LazyAdd(p, detach: true);

                        progress?.Report(++count / numItems);
                    }

                    LazyFinish(detach: true);
                }
            }

            buchungen.Clear();
        }

        /// <summary>
        /// Periode is day 1 of month Periode in year WJ, so WJ 2021 and Periode 3 give 1 March
        /// 2021; a month outside 1 to 12 throws.
        /// </summary>
        protected T GetNewObject(IDictionary<string, object> data, (string Text, string Beschreibung) desc, int artikelId, int kArtId, int kStId, int? ktrId, int? projId)
        {
            Planstand planstand = GetPlanstand(data);

            T result = new T
            {
                ArtikelId = artikelId,
                KostenartId = kArtId,
                KostenstelleId = kStId,
                KostenträgerId = ktrId,
                ProjektId = projId,
                Planstand = planstand,
                Periode = new DateTime(year: (int)data["WJ"], month: (int)data["Periode"], day: 1),
                Priorität = Cast<int>(data["Priorität"], 1),
                Text = desc.Text,
                Beschreibung = desc.Beschreibung,
                Menge = (int)data["Menge"],
                Einzelpreis = Cast<decimal>(data["Preis"]),
            };

            SetChangeData(data, result);
            return result;
        }

        /// <summary>
        /// The base signature has no article Id, so this class builds objects with the overload
        /// above and calling this one throws.
        /// </summary>
        protected override T GetNewObject(IDictionary<string, object> data, (string Text, string Beschreibung) desc, int kartId, int kstId, int? ktrId, int? projId)
        {
            throw new NotImplementedException("Not implemented. Use GetNewObject(IDictionary<string, object>, (string, string), int, int?, int?) instead.");
        }
    }
}
