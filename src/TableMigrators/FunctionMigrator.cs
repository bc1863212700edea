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

        protected override string[] GetKeyFields() => new[] { "PN", "Modul" };

        protected override object GetErrorKey(IDictionary<string, object> row) => $"Modul '{row["Modul"]}' für Person {row["PN"]}";

        /// <summary>
        /// Unknown modules are reported only as a warning and then silently skipped by AddFunction.
        /// </summary>
        public override IEnumerable<CheckError> GetErrors() =>
            CheckReference<PersonMigrator>("Person")
            .Concat(
                SelectWhere($"Modul NOT IN ({string.Join(", ", functionMappings.Keys.Select(k => $"'{k}'"))})", "PN", "Modul")
                .Select(i => new CheckError($"Person {i["PN"]}", $"WARNUNG: Die zugeordnete Modulberechtigung {i["Modul"]} ist nicht bekannt. Sie wird bei der Migration nicht übernommen."))
            );

        public override void MigrateTable(System.IProgress<double> progress = null)
        {
            var rows = Select();
            // rows is enumerated twice, once for Count and once in the loop, so Select may run its
            // query twice.
            double rowCount = rows.Count();
            var i = 0;
            // FunctionAllocations is loaded eagerly so AllowedFunctions sees a person's existing
            // functions; PN values must be unique or ToDictionary throws.
            var persons = Context.Set<Person>().Include(p => p.FunctionAllocations).ToDictionary(p => p.PN);
            foreach (var row in rows)
            {
                // A person missing despite the reference check aborts the whole migration before
                // anything is saved.
                if (!persons.TryGetValue(row["PN"].To<string>(), out var person)) throw new System.ArgumentOutOfRangeException($"Person mit PN {row["PN"]} wurde nicht gefunden.");
                AddFunction(person, Cast<string>(row["Modul"]));
                // Progress is reported as a fraction between 0 and 1; with zero rows the loop
                // never runs, so there is no division by zero.
                progress?.Report(++i / rowCount);
            }
            // Reports completion even when there are no rows.
            progress?.Report(1);
            Context.SaveChanges();
        }

        public override void PostMigrate(System.IProgress<double> progress = null)
        {
        }

        private void AddFunction(Person person, string functionName)
        {
            // The lookup is case-insensitive because keys are stored lowercase; an empty array
            // keeps a known module that grants nothing.
            if (functionMappings.TryGetValue(functionName.ToLower(), out var functions))
                foreach (var telrovikFunction in functions)
                    if (!person.AllowedFunctions.Contains(telrovikFunction))
                        person.AddAllowedFunction(telrovikFunction);
        }

        private static readonly IDictionary<string, Function[]> functionMappings = GetMappings();

        private static IDictionary<string, Function[]> GetMappings()
        {
            var functionMappings = new Dictionary<string, Function[]>();
            void fv(string oldTelrovikFunctionName, Function[] newTelrovikFunctions)
            {
                // Dictionary.Add throws on a name added twice, including names differing only in
                // case.
                functionMappings.Add(oldTelrovikFunctionName.ToLower(), newTelrovikFunctions);
            }
            fv("Administration", new[] { Administration });
            fv("Berichtswesen", new Function[] { });
            fv("Bestellgenehmigung", new Function[] { });
            fv("Bestellung", new Function[] { });
            fv("Bilanz", new[] { ControllingFunctions.Bilanz });
            fv("Controlling", new[] { Functions.Controlling });
            fv("Controllingmanager", new[] { StammdatenBearbeiten });
            fv("Facility Management", new Function[] { });
            fv("Facilitymanager", new[] { Administration });
            fv("Finanzplanung", new[] { ControllingFunctions.FinanzcontrollingFunctions.MittelfristigePläne });
            fv("FM", new Function[] { });
            fv("IBL", new[] { ControllingFunctions.IBL });
            fv("Inventar", new Function[] { });
            fv("Kalender", new Function[] { });
            fv("Kennzahlen", new Function[] { });
            fv("Kennzahlenmanager", new[] { Administration });
            fv("Leistungsanalyse", new Function[] { });
            fv("Personal", new[] { Personalverwaltung });
            fv("Planung", new[] { ControllingFunctions.Finanzcontrolling });
            fv("Projekt Management", new Function[] { });
            fv("Projektmanager", new[] { Administration });
            fv("QM", new Function[] { });
            fv("QMB", new Function[] { });
            fv("QSB", new Function[] { });
            fv("Qualitäts Management", new Function[] { });
            fv("Qualitätsmanager", new[] { Administration });
            fv("Rechnerisch prüfen", new Function[] { });
            fv("Rechnungseingang", new Function[] { });
            fv("Rechnungswesen", new[] { ControllingFunctions.ZentralePlanung });
            fv("Risiko Management", new Function[] { });
            fv("Risikomanager", new[] { Administration });
            fv("Supply", new Function[] { });
            fv("Supplymanager", new[] { Administration });
            fv("Varial", new Function[] { });
            fv("Vertrags Management", new Function[] { });
            fv("Vertragsmanager", new[] { Administration });
            fv("Zahlungsliste", new Function[] { });
            fv("Zahlungsliste lesen", new Function[] { });
            return functionMappings;
        }
    }
}
