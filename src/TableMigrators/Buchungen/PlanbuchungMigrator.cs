/*
 * Plan bookings: planning rows whose Belegnr starts with "Plan " become Planbuchung objects
 * through the shared planning migrator.
 */
using Telrovik.DataModels.Controlling.Finanzcontrolling;
using System.ComponentModel;

namespace Telrovik.DataMigrationLayer.TableMigrators.Buchungen
{
    [DisplayName("Planbuchung")]
    class PlanbuchungMigrator : PlanungsbuchungMigrator<Planbuchung>
    {
        public PlanbuchungMigrator(DataMigrator migrator) : base(migrator) { }

        protected override string Prefix { get => "Plan"; }
    }
}
