/*
 * Migrates Forecastbuchung entities through PlanungsbuchungMigrator, supplying "FC" as prefix;
 * everything else comes from that base.
 */
using System.ComponentModel;
using Telrovik.DataModels.Controlling.Finanzcontrolling;

namespace Telrovik.DataMigrationLayer.TableMigrators.Buchungen
{
    [DisplayName("Forecastbuchung")]
    class ForecastbuchungMigrator : PlanungsbuchungMigrator<Forecastbuchung>
    {
        public ForecastbuchungMigrator(DataMigrator migrator) : base(migrator)
        {
        }

        protected override string Prefix => "FC";
    }
}
