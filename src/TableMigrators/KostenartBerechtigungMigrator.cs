/*
 * Configures the generic permission migrator for Kostenart. It reads user permissions from
 * tblUserKArt, links each to a Kostenart through KArtNr, and needs KostenartMigrator to run first.
 * It reuses that migrator's table name and root number.
 */
using System.ComponentModel;

using Telrovik.DataModels.Business;


namespace Telrovik.DataMigrationLayer.TableMigrators
{
    [DisplayName("Kostenartberechtigung")]
    [RequiresMigrator(typeof(KostenartMigrator))]
    class KostenartBerechtigungMigrator : BaseObjectBerechtigungMigrator<Kostenart>
    {
        public KostenartBerechtigungMigrator(DataMigrator migrator)
            : base(migrator)
        {
        }

        protected override string RefEntityName
        {
            get
            {
                return "Kostenart";
            }
        }

        protected override string RefEntityKey
        {
            get
            {
                return "KArtNr";
            }
        }

        protected override string RefEntityTable
        {
            get
            {
                return KostenartMigrator.Table;
            }
        }

        protected override string RefBaseNumber
        {
            get
            {
                return KostenartMigrator.BaseNumber;
            }
        }

        protected override string TableName
        {
            get
            {
                return "tblUserKArt";
            }
        }

        protected override string WhereCondition
        {
            get
            {
                // Only permissions on Kostenarten of type B are migrated, and every other row in
                // tblUserKArt is skipped.
                return RefEntityKey + " in (SELECT "+ RefEntityKey + " FROM tblKostenarten WHERE Typ = 'B')";
            }
        }
    }
}
