/*
 * Migrates balance positions from tblBilanzposition rows whose Typ is 'b' or 's' (in any case).
 * Each row becomes a Bilanzposition when GetBusinessEntityType yields "B", and a
 * Bilanzpositionsebene otherwise. Both kinds share one field mapping, and only Bilanzposition also
 * gets Soll. After all rows are stored, PostMigrate links parents by number, adds fixed parents
 * for numbers 3, 4 and 5, and flags positions that show a footer sum. GetErrors checks parent
 * numbers, a filled Bezeichnung and known Typ values before migration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telrovik.DataModels.Controlling;
using Telrovik.DataModels.Controlling.Bilanz;
using static Telrovik.DataModels.Controlling.Bilanz.BilanzpositionBase;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [DisplayName("Bilanzposition")]
    class BilanzpositionMigrator : TableMigrator<BilanzpositionBase>
    {
        private const string keyField = "Bilanzposition";

        public BilanzpositionMigrator(DataMigrator migrator) : base(migrator)
        { }

        protected override string TableName => "tblBilanzposition";

        protected override string KeyField => keyField;

        protected override string WhereCondition => "LOWER(Typ) IN ('b', 's')";

        public override IEnumerable<CheckError> GetErrors()
        {
            // The third check flags only Typ values outside b, s and x, so 'x' rows raise no error
            // even though WhereCondition leaves them out of the migration.
            return CheckParentsByNumber()
            .Concat(CheckRequiredFields("Bezeichnung"))
                .Concat(SelectWhere(true, "LOWER(Typ) NOT IN ('b', 's', 'x')", keyField, "Typ").Select(e => new CheckError(e[keyField], "Unbekannter Typ '" + Cast<string>(e["Typ"])?.ToUpper() + "'")));
        }

        protected override BilanzpositionBase MigrateOne(IDictionary<string, object> data)
        {
            var type = GetBusinessEntityType(data);
            // The cast lets both generic results share one variable, and the pattern match below
            // sets Soll only on the Bilanzposition branch.
            BilanzpositionBase position = type == "B" ? Get<Bilanzposition>(data) : (BilanzpositionBase)Get<Bilanzpositionsebene>(data);
            if (position is Bilanzposition p)
            {
                p.Soll = Cast<bool>(data["Soll"]);
            }
            SetChangeData(data, position);
            // Rows whose Aktuell is not true are still migrated, but they also pass through
            // SetDeletedFromModified after the change data is set.
            if (!Cast<bool>(data["Aktuell"], false))
            {
                SetDeletedFromModified(data, position);
            }

            return position;
        }

        private static T Get<T>(IDictionary<string, object> data) where T : BilanzpositionBase, new()
        {
            return new T
            {
                AnzeigenGuV = Cast<bool>(data["Anzeigen"]),
                Kontengruppe = Cast<string>(data["Kontengruppe"]),
                Name = Cast<string>(data["Bezeichnung"]),
                Nummer = Cast<string>(data[keyField]),
                Präfix = Cast<string>(data["Präfix"]),
                Bemerkung = Cast<string>(data["Bemerkung"]),
                Gruppe = GetGruppe(Cast<string>(data[keyField]))
            };
        }

        /// <summary>
        /// Positions with these numbers get HasFooterSum, and so does any position whose ParentId
        /// is the Id of position "4".
        /// </summary>
        static readonly IEnumerable<string> footerNumbers = new[] { "3", "4", "5", "6", "9", "31", "32", "311", "312" };

        public override void PostMigrate(IProgress<double> progress = null)
        {
            // Nummer-to-Id map over all stored positions; ToDictionary throws on a duplicate
            // Nummer, and the lookups of "4", "5" and "6" throw KeyNotFoundException if that
            // position is absent.
            var ids = Context
                .Set<BilanzpositionBase>()
                .ToDictionary(e => e.Nummer, e => e.Id);
            var position4Id = ids["4"];
            SetParentsByNumber<BilanzpositionBase, Bilanzpositionsebene>(bilanzposition =>
            {
                if (footerNumbers.Contains(bilanzposition.Nummer) || bilanzposition.ParentId == position4Id)
                {
                    bilanzposition.HasFooterSum = true;
                }
                // Fixed parents: positions "3" and "4" get the Id of "5", and "5" gets the Id of
                // "6"; every other number returns null.
                return bilanzposition.Nummer switch
                {
                    "3" or "4" => ids["5"],
                    "5" => ids["6"],
                    _ => null,
                };
            });
        }

        private static BilanzpositionBase.Bilanzgruppe GetGruppe(string number)
        {
            // Group comes from the first character of the number, for example "211" gives Passiva,
            // "9" gives Unbekannt and "311" gives GuV; an empty number makes First() throw.
            return number.First() switch
            {
                '1' => Bilanzgruppe.Aktiva,
                '2' => Bilanzgruppe.Passiva,
                '9' => Bilanzgruppe.Unbekannt,
                _ => Bilanzgruppe.GuV,
            }
;
        }
    }
}
