/*
 * Copies each row of tblPlanstände into a Planstand, with Bezeichnung as name and Planstandsdatum
 * as date. Each entity is passed to LazyAdd, followed by a single LazyFinish, and no check errors
 * are reported. BuchungMigrator.GetPlanstand looks these entities up by that date.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Telrovik.DataMigrationLayer.Extensions;
using Telrovik.DataModels.Controlling.Finanzcontrolling;

namespace Telrovik.DataMigrationLayer.TableMigrators.Buchungen
{
    [DisplayName("Planstand")]
    class PlanstandMigrator : TableMigrator
    {
        public PlanstandMigrator(DataMigrator migrator) : base(migrator)
        {
        }

        protected override string TableName => "tblPlanstände";
        /// <summary>
        /// Planstandsdatum is the key field and also the Datum by which bookings find their
        /// Planstand.
        /// </summary>
        protected override string KeyField => "Planstandsdatum";

        public override IEnumerable<CheckError> GetErrors() => new CheckError[0];

        public override void MigrateTable(IProgress<double> progress = null)
        {
            foreach (var data in Select())
            {
                var planstand = new Planstand
                {
                    Name = Cast<string>(data["Bezeichnung"]),
                    Datum = Cast<DateTime>(data[KeyField])
                };
                SetChangeData(data, planstand);
                LazyAdd(planstand, true);
            }
            LazyFinish(true);
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
        }
    }
}
