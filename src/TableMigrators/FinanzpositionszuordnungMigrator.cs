/*
 * Checks and migrates tblFinanzpositionsZuordnung rows, each linking a Finanzposition to a
 * Kostenart with an Inhalt value and a sign-reversal flag. GetErrors chains SQL checks: both
 * references exist, KArtNr is not '00000', neither referenced row has a Typ other than 'B', and
 * Inhalt is one of the enum names. MigrateOne resolves both numbers to Ids from cached
 * dictionaries and turns the Inhalt text into the enum through zuordnungen.
 */
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling.Bilanz;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [System.ComponentModel.DisplayName("Finanzpositionszuordnung")]
    [RequiresMigrator(typeof(KostenartMigrator), typeof(FinanzpositionMigrator))]
    internal class FinanzpositionszuordnungMigrator : TableMigrator<Finanzpositionszuordnung>
    {
        public FinanzpositionszuordnungMigrator(DataMigrator migrator) : base(migrator)
        {
        }

        protected override string KeyField => throw new NotImplementedException();

        protected override string TableName => "tblFinanzpositionsZuordnung";

        /// <summary>
        /// Maps each enum member name to its value; the lookup in MigrateOne ignores case, like the
        /// SQL check of the Inhalt column.
        /// </summary>
        private static readonly IDictionary<string, Finanzpositionszuordnung.ZuordnungInhalt> zuordnungen = Enum.GetValues(typeof(Finanzpositionszuordnung.ZuordnungInhalt))
                    .OfType<Finanzpositionszuordnung.ZuordnungInhalt>()
                    .ToDictionary(v => Enum.GetName(typeof(Finanzpositionszuordnung.ZuordnungInhalt), v), v => v, StringComparer.OrdinalIgnoreCase);

        public override IEnumerable<CheckError> GetErrors() =>
            InternalCheckReference("Kostenart", "KArtNr", "tblKostenarten")
            .Concat(GetErrorsWhere("KArtNr = '00000'", _ => "Ein Alle-Objekt darf nicht unter 'KArtNr' angegeben werden."))
            .Concat(InternalCheckReference("Finanzposition", "Finanzposition", "tblFinanzposition"))
            .Concat(GetUnbebuchbarErrors("tblFinanzposition", "Finanzposition", "Die angegebene Finanzposition ist nicht bebuchbar und darf daher keinen Kostenarten zugeordnet sein"))
            .Concat(GetUnbebuchbarErrors("tblKostenarten", "KArtNr", "Die angegebene Kostenart ist nicht bebuchbar, ihr können daher keine Finanzpositionen zugeordnet sein"))
            .Concat(GetErrorsWhere("Inhalt NOT IN (" + (string.Join(", ", zuordnungen.Keys.Select(s => $"'{s}'"))) + ")", e => $"Das Feld 'Inhalt' enthält den ungültigen Wert '{e["Inhalt"]}'", "Inhalt"));

        /// <summary>
        /// Reports rows whose column value has no match in the target table. The column has the
        /// same name in both tables.
        /// </summary>
        private IEnumerable<CheckError> InternalCheckReference(string displayName, string column, string targetTable) =>
            GetErrorsWhere($"NOT EXISTS (SELECT {targetTable}.{column} FROM {targetTable} WHERE {targetTable}.{column} = {TableName}.{column})",
                e => $"Das angegebene {displayName}-Objekt wurde nicht gefunden",
                column);

        private IEnumerable<CheckError> GetErrorsWhere(string whereCondition, Func<IDictionary<string, object>, string> message, params string[] fields)
        {
            // Union adds the two identifying columns so the error key can always read them, and
            // drops duplicates, so ("Inhalt") becomes ("Inhalt", "Finanzposition", "KArtNr").
            fields = fields.Union(new[] { "Finanzposition", "KArtNr" }).ToArray();
            return GetErrors(e => new CheckError($"von Finanzposition '{e["Finanzposition"]}' an Kostenart '{e["KArtNr"]}'", message(e)),
                whereCondition, fields);
        }

        /// <summary>
        /// Reports rows whose referenced row in the given table has a Typ other than 'B'.
        /// </summary>
        private IEnumerable<CheckError> GetUnbebuchbarErrors(string table, string column, string message) =>
            GetErrorsWhere(
                $"EXISTS (SELECT * FROM {table} WHERE {table}.{column} = {TableName}.{column} AND {table}.Typ != 'B')",
                _ => message);

        public override void PostMigrate(System.IProgress<double> progress = null)
        {
        }

        /// <summary>
        /// Built on first use through GetLazy under the property name. A duplicate Nummer makes
        /// ToDictionary throw.
        /// </summary>
        private IDictionary<string, int> KostenartIds => GetLazy(
            () => Context.Set<Kostenart>().ToDictionary(k => k.Nummer, k => k.Id),
            nameof(KostenartIds));

        private IDictionary<string, int> FinanzpositionIds => GetLazy(
            () => Context.Set<Finanzposition>().ToDictionary(k => k.Nummer, k => k.Id),
            nameof(FinanzpositionIds));

        /// <summary>
        /// Each lookup throws KeyNotFoundException for a number or Inhalt value that is not
        /// present. The Inhalt lookup ignores case.
        /// </summary>
        protected override Finanzpositionszuordnung MigrateOne(IDictionary<string, object> data) => new Finanzpositionszuordnung()
        {
            FinanzpositionId = FinanzpositionIds[data["Finanzposition"].To<string>()],
            KostenartId = KostenartIds[data["KArtNr"].To<string>()],
            Inhalt = zuordnungen[data["Inhalt"].To<string>()],
            Vorzeichenumkehr = data["VZUmkehr"].To<bool>()
        };
    }
}
