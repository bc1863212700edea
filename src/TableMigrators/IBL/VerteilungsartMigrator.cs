/*
 * Migrates the tblAuftragsArten rows whose Leistungskategorie has no tblLeistungsarten rows into
 * plain Verteilungsart entities holding a name, a cost type id and a cost center id. It mirrors
 * AuftragsartMigrator on the same source table with the opposite filter, so each source row goes
 * to exactly one of the two migrators. Errors are checked before migration, and PostMigrate
 * soft-deletes the entities whose source rows are flagged Aktuell = 0.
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
    [DisplayName("Verteilungsart")]
    [RequiresMigrator(typeof(KostenartMigrator), typeof(KostenstelleMigrator))]
    class VerteilungsartMigrator : TableMigrator<Verteilungsart>
    {
        public VerteilungsartMigrator(DataMigrator migrator) : base(migrator) { }

        protected override string KeyField => "LfdNr";

        protected override string TableName => "tblAuftragsArten";

        /// <summary>
        /// Complement of AuftragsartMigrator's filter; no Leistungsarten or Anweisungsarten are
        /// attached here.
        /// </summary>
        protected override string WhereCondition => "NOT EXISTS (SELECT 1 FROM tblLeistungsarten WHERE tblLeistungsarten.Leistungskategorie = " + TableName + ".Leistungskategorie)";

        public override IEnumerable<CheckError> GetErrors()
        {
            return CheckBaseReferenceBebuchbar<KostenartMigrator>("Kostenart", KostenartMigrator.BaseNumber)
                .Concat(CheckBaseReferenceBebuchbar<KostenstelleMigrator>("Kostenstelle", KostenstelleMigrator.BaseNumber))
                .Concat(GetDuplicateNames());
        }

        private IEnumerable<CheckError> GetDuplicateNames()
        {
            // Rejects repeated category names, since PostMigrate locates entities by Name alone.
            return Select("Leistungskategorie").GroupBy(data => Cast<string>(data["Leistungskategorie"]))
                .Where(g => g.Count() > 1).Select(g => new CheckError(g.Key, "Es existieren mehrere Verteilungsarten (ehemals Auftragsarten) mit dem gleichen Namen. Zur korrekten Migration müssen alle Verteilungsarten unterschiedliche Namen definieren."));
        }

        /// <summary>
        /// Number-to-id maps of already migrated entities; an unknown KArtNr or KStNr in MigrateOne
        /// throws KeyNotFoundException.
        /// </summary>
        private IDictionary<string, int> Kostenarten => GetLazy(() => Context.Set<Kostenart>().ToDictionary(k => k.Nummer, k => k.Id));
        private IDictionary<string, int> Kostenstellen => GetLazy(() => Context.Set<Kostenstelle>().ToDictionary(k => k.Nummer, k => k.Id));

        protected override Verteilungsart MigrateOne(IDictionary<string, object> data)
        {
            // The name comes from the category column, which is how PostMigrate and the duplicate
            // check identify rows.
            var model = new Verteilungsart
            {
                Name = Cast<string>(data["Leistungskategorie"]),
                KostenartId = Kostenarten[Cast<string>(data["KArtNr"])],
                KostenstelleId = Kostenstellen[Cast<string>(data["KStNr"])]
            };

            SetChangeData(data, model);

            return model;
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
            var deletedNames = SelectWhere("Aktuell = 0", "Leistungskategorie").Select(data => Cast<string>(data["Leistungskategorie"]));
            // Every entity whose name matches a non-current source row takes its modification time
            // and user as its deletion data.
            foreach (var verteilungsart in Context.Set<Verteilungsart>().Where(a => deletedNames.Contains(a.Name)))
            {
                verteilungsart.DeletedAt = verteilungsart.ModifiedAt;
                verteilungsart.DeletedBy = verteilungsart.ModifiedBy;
            }

            // Saves all soft-deletions in one call.
            Context.SaveChanges();
        }
    }
}
