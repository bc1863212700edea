/*
 * Migrates staff rows from tblPersonaldaten into Person entities. GetErrors checks that each
 * department is a bookable cost centre and that referenced categories exist, requires first and
 * last names, and warns about possible duplicates. MigrateOne converts the old numeric category to
 * its name through the source category table, then finds the migrated Personalkategorie with that
 * name. PostMigrate copies the change user and date from every source row onto the person with the
 * same PN.
 */
using Telrovik.DataMigrationLayer.Extensions;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Staff;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    /// <summary>
    /// Migriert Daten von tblPersonaldaten
    /// </summary>
    [DisplayName("Person")]
    class PersonMigrator : TableMigrator<Person>
    {
        public const string Table = "tblPersonaldaten";

        public PersonMigrator(DataMigrator migrator)
            : base(migrator) { }

        protected override string TableName => Table;

        protected override string KeyField => "PN";

        public override IEnumerable<CheckError> GetErrors()
        {
            return
                GetUnbebuchbareKostenstellen().
                Concat(CheckBaseReference<KostenstelleMigrator>("Abteilung", KostenstelleMigrator.BaseNumber, "Abteilung")).
                Concat(CheckReference<PersonalkategorieMigrator>("Kategorie", null, nameof(Person.PersonalkategorieId))).
                Concat(CheckRequiredFields("Vorname", "Name")).
                Concat(CheckPeopleEquality());
        }

        protected override Person MigrateOne(IDictionary<string, object> data)
        {
            // Two lookups: the old LfdNr gives the category name, and the name gives the migrated
            // entity; a missing key in either dictionary throws.
            var kategorieName = OldCategories[Cast<int>(data["PersonalkategorieId"])];
            var kategorie = Categories[kategorieName];

            // Geschlecht defaults to "m" when null, and any other value, including "M", becomes
            // Female.
            return new Person
            {
                PN = Cast<string>(data[KeyField]),
                Nachname = Cast<string>(data["Name"]),
                Vorname = Cast<string>(data["Vorname"]),
                Titel = Cast<string>(data["Titel"]),
                Position = Cast<string>(data["DienstbezeichnungName"]),
                Arbeitgeber = Cast<string>(data["Arbeitgeber"]),
                Kategorie = kategorie,
                Geschlecht = (Cast<string>(data["Geschlecht"]) ?? "m") == "m" ? Sex.Male : Sex.Female,
                EMail = Cast<string>(data["EMail"]),
                Elternzeit = Cast<bool>(data["Erziehungsurlaub"], false),
                Teilzeit = GetDecimal(data["Teilzeit"]),
                BefristetBis = Cast<DateTime?>(data["BefristetBis"])
            };
        }

        /// <summary>
        /// Keyed by name; two categories with the same name make ToDictionary throw.
        /// </summary>
        private IDictionary<string, Personalkategorie> Categories => GetLazy(() => Context.Set<Personalkategorie>().ToDictionary(k => k.Name));

        private IDictionary<int, string> OldCategories => GetLazy(() => GetDatabaseRows("SELECT LfdNr, KategorieName FROM tblPersonalkategorie").ToDictionary(k => Cast<int>(k["LfdNr"]), k => Cast<string>(k["KategorieName"])));

        public override void PostMigrate(IProgress<double> progress = null)
        {
            var people = Context.Set<Person>().ToDictionary(p => p.PN);
            var comparingData = GetDatabaseRows($"SELECT PN, ÄnderungsUser, Änderungsdatum FROM {TableName}");

            foreach (var row in comparingData)
            {
                // Every row of the table is read without a filter, so a row with no migrated
                // person stops PostMigrate with an exception.
                if (!people.TryGetValue(row["PN"].To<string>(), out var person))
                    throw new Exception($"Person {row["PN"]} konnte in Ziel nicht gefunden werden");

                SetChangeData(row, person);
            }
        }

        private IEnumerable<CheckError> GetUnbebuchbareKostenstellen()
        {
            // Reports people whose Abteilung is a cost centre with a Typ other than 'B'; unknown
            // departments are left to the base-reference check.
            var query = $"SELECT {KeyField}, Abteilung FROM {TableName} WHERE EXISTS (SELECT KStNr FROM tblKostenstellen WHERE tblKostenstellen.KStNr = {TableName}.Abteilung AND tblKostenstellen.Typ != 'B')";
            foreach (var row in GetDatabaseRows(query))
            {
                yield return GetError(row, $"Angegebene Abteilung (Kostenstelle) {row["Abteilung"]} ist nicht bebuchbar");
            }
        }

        private IEnumerable<CheckError> CheckPeopleEquality()
        {
            // Yields one warning per Name/Vorname pair occurring more than once, not one per row.
            var duplicates = $"SELECT Name,Vorname, COUNT(*) FROM {TableName} GROUP BY Name, Vorname HAVING COUNT(*) > 1";
            foreach (var row in GetDatabaseRows(duplicates))
            {
                yield return new CheckError($"{row["Vorname"]} {row["Name"]}", "Person ist möglicherweise ein Duplikat. Die erste Person wird für mögliche Änderungen herangezogen.");
            }
        }
    }
}
