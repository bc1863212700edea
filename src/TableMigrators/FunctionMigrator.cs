/*
 * Transfers module permissions from tblBerechtigungModul, one row per person and module, onto
 * Person entities as allowed functions. A fixed table maps each lowercased module name to zero or
 * more Function values. GetErrors checks the person reference and warns about module names missing
 * from that table. MigrateTable loads all persons with their FunctionAllocations, adds the mapped
 * functions to each row's person, reports progress and saves once at the end.
 */
using Telrovik.DataMigrationLayer.Extensions;
using Telrovik.DataModels.Staff;
using Telrovik.Shared;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using static Telrovik.Shared.Functions;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [System.ComponentModel.DisplayName("Funktionsberechtigung")]
    internal class FunctionMigrator : TableMigrator
    {
        public FunctionMigrator(DataMigrator migrator) : base(migrator)
        {
        }

        protected override string TableName => "tblBerechtigungModul";
        protected override string KeyField => throw new System.NotImplementedException();

        /// <summary>
        /// Rows are identified by the pair of PN and Modul.
        /// </summary>
        protected override string[] GetKeyFields() => new[] { "PN", "Modul" };

        protected override object GetErrorKey(IDictionary<string, object> row) => $"Modul '{row["Modul"]}' für Person {row["PN"]}";

        public override IEnumerable<CheckError> GetErrors() =>
            CheckReference<PersonMigrator>("Person")
            .Concat(
                SelectWhere($"Modul NOT IN ({string.Join(", ", functionMappings.Keys.Select(k => $"'{k}'"))})", "PN", "Modul")
                .Select(i => new CheckError($"Person {i["PN"]}", $"WARNUNG: Die zugeordnete Modulberechtigung {i["Modul"]} ist nicht bekannt. Sie wird bei der Migration nicht übernommen."))
            );

        public override void MigrateTable(System.IProgress<double> progress = null)
        {
            var rows = Select();
            // Held as double so the progress ratio is a fraction: the third of four rows reports
            // 0.75.
            double rowCount = rows.Count();
            var i = 0;
            // FunctionAllocations are loaded with each person. A duplicate PN makes ToDictionary
            // throw.
            var persons = Context.Set<Person>().Include(p => p.FunctionAllocations).ToDictionary(p => p.PN);
            foreach (var row in rows)
            {
                // An unknown PN aborts the method before SaveChanges, so none of this table's
                // changes are saved.
                if (!persons.TryGetValue(row["PN"].To<string>(), out var person)) throw new System.ArgumentOutOfRangeException($"Person mit PN {row["PN"]} wurde nicht gefunden.");
                AddFunction(person, Cast<string>(row["Modul"]));
                progress?.Report(++i / rowCount);
            }
            // The final report of 1 also covers an empty table, where the loop never reports.
            progress?.Report(1);
            Context.SaveChanges();
        }

        public override void PostMigrate(System.IProgress<double> progress = null)
        {
        }

        private void AddFunction(Person person, string functionName)
        {
            // The module name is lowercased to match the keys. Unknown names and names mapped to
            // empty arrays add nothing, and functions the person already has are not added again.
            if (functionMappings.TryGetValue(functionName.ToLower(), out var functions))
                foreach (var telrovikFunction in functions)
                    if (!person.AllowedFunctions.Contains(telrovikFunction))
                        person.AddAllowedFunction(telrovikFunction);
        }

        private static readonly IDictionary<string, Function[]> functionMappings = GetMappings();

        private static IDictionary<string, Function[]> GetMappings()
        {
            var functionMappings = new Dictionary<string, Function[]>();
            // Keys are lowercased and Dictionary.Add throws on a duplicate, so two names that
            // differ only in case would fail when the map is built.
            void map(string oldTelrovikFunctionName, Function[] newTelrovikFunctions)
            {
                functionMappings.Add(oldTelrovikFunctionName.ToLower(), newTelrovikFunctions);
            }
            // Several module names map to Administration, and many map to empty arrays, which
            // marks them as known (no warning) while granting nothing.
            map("Administration", new[] { Administration });
            map("Berichtswesen", new Function[] { });
            map("Bestellgenehmigung", new Function[] { });
            map("Bestellung", new Function[] { });
            map("Bilanz", new[] { ControllingFunctions.Bilanz });
            map("Controlling", new[] { Functions.Controlling });
            map("Controllingmanager", new[] { StammdatenBearbeiten });
            map("Facility Management", new Function[] { });
            map("Facilitymanager", new[] { Administration });
            map("Finanzplanung", new[] { ControllingFunctions.FinanzcontrollingFunctions.MittelfristigePläne });
            map("FM", new Function[] { });
            map("IBL", new[] { ControllingFunctions.IBL });
            map("Inventar", new Function[] { });
            map("Kalender", new Function[] { });
            map("Kennzahlen", new Function[] { });
            map("Kennzahlenmanager", new[] { Administration });
            map("Leistungsanalyse", new Function[] { });
            map("Personal", new[] { Personalverwaltung });
            map("Planung", new[] { ControllingFunctions.Finanzcontrolling });
            map("Projekt Management", new Function[] { });
            map("Projektmanager", new[] { Administration });
            map("QM", new Function[] { });
            map("QMB", new Function[] { });
            map("QSB", new Function[] { });
            map("Qualitäts Management", new Function[] { });
            map("Qualitätsmanager", new[] { Administration });
            map("Rechnerisch prüfen", new Function[] { });
            map("Rechnungseingang", new Function[] { });
            map("Rechnungswesen", new[] { ControllingFunctions.ZentralePlanung });
            map("Risiko Management", new Function[] { });
            map("Risikomanager", new[] { Administration });
            map("Supply", new Function[] { });
            map("Supplymanager", new[] { Administration });
            map("Varial", new Function[] { });
            map("Vertrags Management", new Function[] { });
            map("Vertragsmanager", new[] { Administration });
            map("Zahlungsliste", new Function[] { });
            map("Zahlungsliste lesen", new Function[] { });
            return functionMappings;
        }
    }
}
