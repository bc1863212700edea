/*
 * Migrates tblLeistungsgruppen rows with Aktuell = 1 into Leistungsgruppe entities. The
 * Untergruppe column becomes the name and the Leistungsgruppe column becomes the main group name.
 * GetErrors reports rows where either column is empty or whitespace. Every created entity is also
 * recorded in a map keyed by both names, and PostMigrate does nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telrovik.DataModels.Business;
using Telrovik.Utils;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [DisplayName("Leistungsgruppe")]
    class LeistungsgruppeMigrator : TableMigrator<Leistungsgruppe>
    {
        private const string hauptgruppeColumn = "Leistungsgruppe";
        /// <summary>
        /// Keyed by (Name, NameHauptgruppe); Dictionary.Add throws ArgumentException if the same
        /// pair of names is migrated twice.
        /// </summary>
        private readonly IDictionary<(string, string), Leistungsgruppe> added = new Dictionary<(string, string), Leistungsgruppe>();

        public LeistungsgruppeMigrator(DataMigrator migrator) : base(migrator)
        {
        }

        protected override string TableName => "tblLeistungsgruppen";

        protected override string KeyField => "Untergruppe";

        protected override string WhereCondition => "Aktuell = 1";

        public override IEnumerable<CheckError> GetErrors()
        {
            return GetInvalidUntergruppe()
                .Concat(GetInvalidLeistungsgruppe());
        }

        private IEnumerable<CheckError> GetInvalidUntergruppe()
        {
            // Only the key column is read; values that are null, empty or whitespace each yield
            // one error.
            return Select(new string[] { KeyField })
                .Select(i => Cast<string>(i[KeyField]))
                .Where(string.IsNullOrWhiteSpace)
                .Select(i => new CheckError(i, $"Das Feld {KeyField} ist nicht gefüllt."));
        }

        private IEnumerable<CheckError> GetInvalidLeistungsgruppe()
        {
            // The same check as for Untergruppe, applied to the main group column.
            return Select(new string[] { hauptgruppeColumn })
                .Select(i => Cast<string>(i[hauptgruppeColumn]))
                .Where(string.IsNullOrWhiteSpace)
                .Select(i => new CheckError(i, $"Das Feld {hauptgruppeColumn} ist nicht gefüllt."));
        }

        protected override Leistungsgruppe MigrateOne(IDictionary<string, object> data)
        {
            var leistungsgruppe = new Leistungsgruppe
            {
                Name = data[KeyField].To<string>(),
                NameHauptgruppe = data[hauptgruppeColumn].To<string>(),
                Order = data["Sortierung"].To<int>(0),
                Bemerkung = data["Bemerkung"].To<string>()
            };
            SetChangeData(data, leistungsgruppe);
            // Recorded after SetChangeData, so the stored entity already carries its change data.
            this.added.Add((leistungsgruppe.Name, leistungsgruppe.NameHauptgruppe), leistungsgruppe);
            return leistungsgruppe;
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
        }
    }
}
