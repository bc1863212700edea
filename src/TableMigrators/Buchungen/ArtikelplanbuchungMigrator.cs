/*
 * Migrates Artikelplanbuchung records through the generic ArtikelbuchungMigrator and differs from
 * the forecast variant only in its prefix.
 */
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Controlling.Finanzcontrolling;
using System.ComponentModel;

namespace Telrovik.DataMigrationLayer.TableMigrators.Buchungen
{
    [DisplayName("Artikelplanbuchung")]
    class ArtikelplanbuchungMigrator : ArtikelbuchungMigrator<Artikelplanbuchung>
    {
        public ArtikelplanbuchungMigrator(DataMigrator migrator) : base(migrator) { }

        /// <summary>
        /// Overrides the prefix that the base class reads.
        /// </summary>
        protected override string Prefix => "Plan";
    }
}
