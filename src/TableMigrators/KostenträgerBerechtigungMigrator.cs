/*
 * Migrates cost-unit permission rows from tblBerechtigungKTr, using the shared permission base
 * with the cost-unit table, key and base number as its reference.
 */
using Telrovik.DataModels;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Permission;
using System.ComponentModel;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
	[DisplayName("Kostenträgerberechtigung")]
	[RequiresMigrator(typeof(KostenträgerMigrator))]
	class KostenträgerBerechtigungMigrator : BaseObjectBerechtigungMigrator<Kostenträger>
    {
		public KostenträgerBerechtigungMigrator(DataMigrator migrator) : base(migrator)
		{
			// Also registers the Manager extended permission, sourced from rows of the cost-center
			// permission table whose KStNr is the base number '0000'.
			HasExtendedPermission(ExtendedPermission.Manager, "tblBerechtigungKSt", "KStNr = '0000'");
		}
		protected override string RefEntityName { get => "Kostenträger"; }
		protected override string RefEntityKey { get => "KTrNr"; }
		protected override string RefEntityTable { get => KostenträgerMigrator.Table; }
		protected override string RefBaseNumber { get => KostenträgerMigrator.BaseNumber; }
		protected override string TableName { get => "tblBerechtigungKTr"; }
		/// <summary>
		/// Keeps only permissions whose cost unit has type B.
		/// </summary>
		protected override string WhereCondition { get => "EXISTS (SELECT KTrNr FROM tblKostenträger WHERE tblKostenträger.KTrNr = tblBerechtigungKTr.KTrNr AND tblKostenträger.Typ = 'B')"; }
    }
}
