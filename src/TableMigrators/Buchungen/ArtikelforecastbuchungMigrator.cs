/*
 * Migrates Artikelforecastbuchung records by reusing the generic ArtikelbuchungMigrator unchanged
 * and supplying only its own prefix.
 */
using System.ComponentModel;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling.Finanzcontrolling;

namespace Telrovik.DataMigrationLayer.TableMigrators.Buchungen
{
    [DisplayName("Artikelforecastbuchung")]
    class ArtikelforecastbuchungMigrator : ArtikelbuchungMigrator<Artikelforecastbuchung>
    {
        public ArtikelforecastbuchungMigrator(DataMigrator migrator) : base(migrator) { }

        /// <summary>
        /// Forecast variant prefix; the plan variant returns Plan instead.
        /// </summary>
        protected override string Prefix => "FC";
    }
}
