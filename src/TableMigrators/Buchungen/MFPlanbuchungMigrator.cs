/*
 * Migrates Planbuchung rows from tblFinanzplanung with prefix "MF", keeping only years at least
 * two beyond the system year read once from tblCISSystem, and reports no priority errors.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Telrovik.DataModels.Controlling.Finanzcontrolling;

namespace Telrovik.DataMigrationLayer.TableMigrators.Buchungen
{
    [DisplayName("Mittelfristige Planbuchung")]
    class MFPlanbuchungMigrator : PlanungsbuchungMigrator<Planbuchung>
    {
        private readonly int startYear;
        public MFPlanbuchungMigrator(DataMigrator migrator) : base(migrator)
        {
            var sys = GetDatabaseRow("SELECT sysJahr FROM tblCISSystem");
            startYear = Cast<short>(sys["sysJahr"]) + 2;
        }

        /// <summary>
        /// Narrows the inherited condition with AND, so rows must satisfy both it and the year
        /// limit.
        /// </summary>
        protected override string WhereCondition => $"{base.WhereCondition} AND WJ >= {startYear}";

        protected override string TableName => "tblFinanzplanung";
        protected override string Prefix => "MF";
        protected override IEnumerable<CheckError> GetInvalidPriority() => new CheckError[0];
    }
}
