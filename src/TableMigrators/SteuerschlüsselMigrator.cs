/*
 * Migrates tblSteuerschlüssel rows into Steuerschlüssel entities with the key number, name and tax
 * rate. GetErrors flags keys outside 1 to 99 and rates outside 0 to 1, and PostMigrate does
 * nothing because the entity references nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telrovik.DataModels.Controlling;
using Telrovik.DataModels.Controlling.Finanzcontrolling;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [DisplayName("Steuerschlüssel")]
    class SteuerschlüsselMigrator : TableMigrator<Steuerschlüssel>
    {
        public SteuerschlüsselMigrator(DataMigrator migrator) : base(migrator)
        { }

        protected override string KeyField => "Steuerschlüssel";

        protected override string TableName => "tblSteuerschlüssel";

        public override IEnumerable<CheckError> GetErrors()
        {
            // Each check pairs a message with an SQL condition. BETWEEN includes its bounds, so
            // key 99 and rate 1 pass, while key 100 and rate 1.2 are flagged.
            return GetErrors(i => "Schlüsselnummer liegt nicht zwischen 1 und 99.",
                $"{KeyField} NOT BETWEEN 1 AND 99")
            .Concat(GetErrors(i => "Steuersatz liegt nicht zwischen 0 und 1.",
                $"Steuersatz NOT BETWEEN 0 AND 1"));
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
            // Es existieren keine Referenzen
        }

        protected override Steuerschlüssel MigrateOne(IDictionary<string, object> data)
        {
            return new Steuerschlüssel
            {
                Schlüssel = Cast<int>(data[KeyField]),
                Name = Cast<string>(data["Bezeichnung"]),
                Steuersatz = GetDecimal(data["Steuersatz"])
            };
        }
    }
}
