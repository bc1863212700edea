/*
 * Migrates tblPersonalkategorie rows into Personalkategorie entities with a name, a Sortierung
 * parsed from text and a Verteilung converted to decimal. GetErrors runs two raw SQL queries: one
 * for a KategorieName used more than once, and one for rows whose Sortierung fails ISNUMERIC.
 * Entities are queued with LazyAdd and written by LazyFinish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrovik.DataModels.Staff;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    class PersonalkategorieMigrator : TableMigrator
    {
        public const string KeyFieldName = "LfdNr";
        public const string NameField = "KategorieName";

        public PersonalkategorieMigrator(DataMigrator migrator) : base(migrator)
        {
        }

        protected override string TableName => "tblPersonalkategorie";

        protected override string KeyField => KeyFieldName;

        public override IEnumerable<CheckError> GetErrors()
        {
            // GROUP BY with HAVING COUNT > 1 returns each repeated name once, and each returned
            // name yields one error.
            return GetDatabaseRows("SELECT DISTINCT KategorieName FROM " + this.TableName + " GROUP BY KategorieName HAVING COUNT(KategorieName) > 1")
                .Select(e => new CheckError(this.KeyField, @"Es gibt mehrere Personalkategorien mit dem Namen '" + Cast<string>(e[NameField]) + "'"))
                .Union(GetDatabaseRows("SELECT KategorieName FROM " + this.TableName + " WHERE ISNUMERIC(Sortierung) = 0")
                .Select(e => new CheckError(NameField, @"Die angegebene Sortierung ist keine gültige Zahl")));
        }

        public override void MigrateTable(IProgress<double> progress = null)
        {
            var categories = Select();
            double total = categories.Count();
            var i = 0;
            foreach (var row in categories)
            {
                var category = new Personalkategorie
                {
                    Name = Cast<string>(row[NameField]),
                    Sortierung = int.Parse(Cast<string>(row["Sortierung"])),
                    Verteilung = Convert.ToDecimal(Cast<double>(row["Verteilung"])),
                };
                // The counter is incremented before dividing, so with 4 rows progress goes 0.25,
                // 0.5, 0.75, 1.0.
                progress?.Report((++i) / total);
                LazyAdd(category, true);
            }
            LazyFinish(true);
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
        }
    }
}
