/*
 * Rounds booking amounts in a migrator's source table to two decimal places. Run needs the
 * constructor data to be a TableMigrator, whose table name goes into an UPDATE; any other data
 * throws.
 */
using System;
using System.Data.SqlClient;

namespace Telrovik.DataMigrationLayer.Solutions
{
    class BuchungPrecision : Solution
    {
        public BuchungPrecision(object data) : base(data)
        {

        }

        public override string Title => "Buchungsbetrag runden";

        public override string Description => "Rundet die Buchungsbeträge mit mehr als zwei Nachkommastellen auf genau zwei Nachkommastellen";

        public override void Run(SqlConnection connection)
        {
            if (data is TableMigrator migrator)
            {
                using (var command = connection.CreateCommand())
                {
                    // Only rows with more than two decimals change: 12.345 becomes 12.35, while
                    // 12.30 already equals its rounded value and is skipped by the WHERE clause.
                    command.CommandText = $@"UPDATE {migrator.GetTableName()} SET Betrag = ROUND(Betrag, 2) WHERE Betrag != ROUND(Betrag, 2)";
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("Es wurde kein Migrator angegeben, auf dessen Quelldaten diese Lösung angewendet werden soll.");
            }
        }
    }
}
