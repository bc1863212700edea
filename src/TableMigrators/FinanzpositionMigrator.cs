/*
 * Migrates tblFinanzposition rows into Finanzposition or Finanzpositionsebene entities, then links
 * a fixed set of numbers to parents. GetErrors reports parent-number problems and any type outside
 * B, S and X. X rows pass that check, but the WhereCondition filter leaves them out, so they are
 * not migrated. PostMigrate runs once the rows exist and reads their Ids by Nummer.
 */
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling.Bilanz;
using System.Collections.Generic;
using System.Linq;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [System.ComponentModel.DisplayName("Finanzposition")]
    internal class FinanzpositionMigrator : TableMigrator<FinanzpositionBase>
    {
        public FinanzpositionMigrator(DataMigrator migrator) : base(migrator)
        {
        }

        protected override string TableName => "tblFinanzposition";
        protected override string KeyField => keyField;
        /// <summary>
        /// Typ is compared in lowercase, so 'B' and 'b' both pass.
        /// </summary>
        protected override string WhereCondition => "LOWER(Typ) IN ('b', 's')";

        private const string keyField = "Finanzposition";

        public override IEnumerable<CheckError> GetErrors() =>
                CheckParentsByNumber()
                .Concat(
                    SelectWhere(true, "LOWER(Typ) NOT IN ('b', 's', 'x')", KeyField, "Typ")
                        .Select(e => new CheckError(e[KeyField], "Unbekannter Typ '" + Cast<string>(e["Typ"])?.ToUpper() + "'"))
                );

        protected override FinanzpositionBase MigrateOne(IDictionary<string, object> data)
        {
            // Only the result "B" yields a Finanzposition; any other result yields a
            // Finanzpositionsebene.
            var result = GetBusinessEntityType(data) == "B"
                ? (FinanzpositionBase)Get<Finanzposition>(data)
                : Get<Finanzpositionsebene>(data);
            SetChangeData(data, result);
            // Rows not flagged Aktuell take their deletion data from their modification data.
            if (!Cast<bool>(data["Aktuell"], false)) SetDeletedFromModified(data, result);
            return result;
        }

        /// <summary>
        /// The generic T with new() lets both entity types share one field mapping.
        /// </summary>
        private static T Get<T>(IDictionary<string, object> data) where T : FinanzpositionBase, new() =>
            new T()
            {
                AnzeigenFinanzrechnung = Cast<bool>(data["Anzeigen"]),
                Name = Cast<string>(data["Bezeichnung"]),
                Nummer = Cast<string>(data[keyField]),
                Präfix = Cast<string>(data["Präfix"]),
                Bemerkung = Cast<string>(data["Bemerkung"]),
                Vorzeichen = GetVorzeichen(Cast<string>(data["Vorzeichen"]))
            };

        private static Vorzeichen GetVorzeichen(string vorzeichenString)
        {
            switch (vorzeichenString)
            {
                case "+": return Vorzeichen.Plus;
                case "-": return Vorzeichen.Minus;
                case "+/-": return Vorzeichen.PlusMinus;
                case "=": return Vorzeichen.HochtaxierenOderFolgeElement;
                // Any other sign, including null or empty, falls back to PlusMinus, the same as
                // "+/-".
                default:
                    return Vorzeichen.PlusMinus;
            }
        }

        public override void PostMigrate(System.IProgress<double> progress = null)
        {
            // A duplicate Nummer makes ToDictionary throw, and ids["90"], ids["99"] or ids["1"]
            // throws if that number was not migrated.
            var ids = Context.Set<FinanzpositionBase>().ToDictionary(e => e.Nummer, e => e.Id);

            SetParentsByNumber<FinanzpositionBase, Finanzpositionsebene>(finanzposition =>
            {
                // Fixed hierarchy: "1", "2" and "3" go under "90" and get a footer sum; "90" and
                // "95" go under "99"; "10" goes under "1". Every other number returns null.
                if (new[] { "1", "2", "3" }.Contains(finanzposition.Nummer))
                {
                    finanzposition.HasFooterSum = true;
                    return ids["90"];
                }
                if (finanzposition.Nummer == "90" || finanzposition.Nummer == "95")
                    return ids["99"];
                if (finanzposition.Nummer == "10")
                    return ids["1"];
                return null;
            });
        }
    }
}
