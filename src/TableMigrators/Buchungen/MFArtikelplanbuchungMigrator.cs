/*
 * Migrates Artikelplanbuchung rows from tblFinanzArtikelplanung with prefix "MF", keeping only
 * years at least two beyond sysJahr, with storno handling turned off and no priority check.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Telrovik.DataModels.Controlling.Finanzcontrolling;

namespace Telrovik.DataMigrationLayer.TableMigrators.Buchungen
{

    [DisplayName("Mittelfristige Artikelplanbuchung")]
    class MFArtikelplanbuchungMigrator : ArtikelbuchungMigrator<Artikelplanbuchung>
    {
        private readonly int startYear;
        public MFArtikelplanbuchungMigrator(DataMigrator migrator) : base(migrator)
        {
            var sys = GetDatabaseRow("SELECT sysJahr FROM tblCISSystem");
            // A sysJahr of N gives startYear N + 2, which is appended to the inherited condition
            // as WJ >= N + 2.
            startYear = Cast<short>(sys["sysJahr"]) + 2;
        }

        protected override string WhereCondition => $"{base.WhereCondition} AND WJ >= {startYear}";

        protected override string TableName => "tblFinanzArtikelplanung";
        protected override string Prefix => "MF";
        protected override bool CanStorno => false;
        protected override IEnumerable<CheckError> GetInvalidPriority() => new CheckError[0];
    }
}
