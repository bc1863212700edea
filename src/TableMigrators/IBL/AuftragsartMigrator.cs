/*
 * Migrates the tblAuftragsArten rows whose Leistungskategorie has matching tblLeistungsarten rows
 * into Auftragsart entities. Each entity gets Leistungsarten and Anweisungsarten built from the
 * rows of those lookup tables that share its category. Cost type and cost center numbers are
 * resolved to ids of entities migrated earlier, so the Kostenart and Kostenstelle migrators must
 * run first. GetErrors reports unbookable references and repeated category names before migration.
 * PostMigrate then soft-deletes the entities whose source rows are no longer current.
 */
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling.IBL;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace Telrovik.DataMigrationLayer.TableMigrators.IBL
{
    [DisplayName("Auftragsart")]
    [RequiresMigrator(typeof(KostenartMigrator), typeof(KostenstelleMigrator))]
    class AuftragsartMigrator : TableMigrator<Auftragsart>
    {
        /// <summary>
        /// This category column is used as the entity name and as the join key into
        /// tblLeistungsarten and tblAnweisungsarten.
        /// </summary>
        const string stringKeyField = "Leistungskategorie";

        public AuftragsartMigrator(DataMigrator migrator) : base(migrator) { }

        protected override string KeyField => "LfdNr";

        protected override string TableName => "tblAuftragsArten";

        /// <summary>
        /// Splits tblAuftragsArten with VerteilungsartMigrator: categories that have Leistungsarten
        /// rows come here, and the rest go there.
        /// </summary>
        protected override string WhereCondition => "EXISTS (SELECT 1 FROM tblLeistungsarten WHERE tblLeistungsarten.Leistungskategorie = " + TableName + ".Leistungskategorie)";

        public override IEnumerable<CheckError> GetErrors()
        {
            return CheckBaseReferenceBebuchbar<KostenartMigrator>("Kostenart", KostenartMigrator.BaseNumber)
                .Concat(CheckBaseReferenceBebuchbar<KostenstelleMigrator>("Kostenstelle", KostenstelleMigrator.BaseNumber))
                .Concat(GetDuplicateNames());
        }

        private IEnumerable<CheckError> GetDuplicateNames()
        {
            // Names must be unique because PostMigrate finds entities by name alone; for example,
            // two rows with category X yield one error keyed X.
            return Select(stringKeyField).GroupBy(data => Cast<string>(data[stringKeyField]))
                .Where(g => g.Count() > 1).Select(g => new CheckError(g.Key, "Es existieren mehrere Verteilungsarten (ehemals Auftragsarten) mit dem gleichen Namen. Zur korrekten Migration müssen alle Verteilungsarten unterschiedliche Namen definieren."));
        }

        /// <summary>
        /// Maps each number to its id. A number missing here makes the indexer in MigrateOne throw,
        /// and repeated numbers make ToDictionary throw.
        /// </summary>
        private IDictionary<string, int> Kostenarten => GetLazy(() => Context.Set<Kostenart>().ToDictionary(k => k.Nummer, k => k.Id));
        private IDictionary<string, int> Kostenstellen => GetLazy(() => Context.Set<Kostenstelle>().ToDictionary(k => k.Nummer, k => k.Id));

        /// <summary>
        /// Groups the rows by category, so one lookup returns all the detail rows that belong to an
        /// Auftragsart.
        /// </summary>
        private IDictionary<string, IEnumerable<IDictionary<string, object>>> Anweisungarten => GetLazy(() => GetDatabaseRows("SELECT * FROM tblAnweisungsarten").GroupBy(r => Cast<string>(r[stringKeyField]))).ToDictionary(g => g.Key, g => g.AsEnumerable());
        private IDictionary<string, IEnumerable<IDictionary<string, object>>> Leistungarten => GetLazy(() => GetDatabaseRows("SELECT * FROM tblLeistungsarten").GroupBy(r => Cast<string>(r[stringKeyField]))).ToDictionary(g => g.Key, g => g.AsEnumerable());

        protected override Auftragsart MigrateOne(IDictionary<string, object> data)
        {
            // The WhereCondition guarantees tblLeistungsarten rows for this category, but not
            // tblAnweisungsarten rows; without them the category has no Anweisungsarten.
            var leistungsKategorieName = Cast<string>(data[stringKeyField]);
            var model = new Auftragsart
            {
                Anweisungsarten = (Anweisungarten.TryGetValue(leistungsKategorieName, out var anweisungsarten) ? anweisungsarten : Enumerable.Empty<IDictionary<string, object>>()).Select(GetAnweisungsart).ToList(),
                KostenartId = Kostenarten[Cast<string>(data["KArtNr"])],
                KostenstelleId = Kostenstellen[Cast<string>(data["KStNr"])],
                Leistungsarten = Leistungarten[leistungsKategorieName].Select(GetLeistungsart).ToList(),
                Name = leistungsKategorieName,
                Verrechnungssatz = Cast<decimal>(data["Verrechnungssatz"])
            };

            SetChangeData(data, model);

            return model;
        }

        private Leistungsart GetLeistungsart(IDictionary<string, object> data)
        {
            return new Leistungsart
            {
                Name = Cast<string>(data["Text"]),
                Order = Cast<int>(data["Druckfolge"]),
                Preis = Cast<decimal>(data["Preis"])
            };
        }

        private Anweisungsart GetAnweisungsart(IDictionary<string, object> data)
        {
            return new Anweisungsart
            {
                Name = Cast<string>(data["Text"]),
                Order = Cast<int>(data["Druckfolge"])
            };
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
            // Collects the names of source rows flagged Aktuell = 0; each migrated Auftragsart
            // with such a name is soft-deleted.
            var deletedNames = SelectWhere("Aktuell = 0", stringKeyField).Select(data => Cast<string>(data[stringKeyField]));
            foreach (var auftragsart in Context.Set<Auftragsart>().Where(a => deletedNames.Contains(a.Name)))
            {
                // Deletion time and user are copied from the last modification, since no separate
                // deletion data is read.
                auftragsart.DeletedAt = auftragsart.ModifiedAt;
                auftragsart.DeletedBy = auftragsart.ModifiedBy;
            }

            // Saves all flagged entities in one call after the loop.
            Context.SaveChanges();
        }
    }
}
