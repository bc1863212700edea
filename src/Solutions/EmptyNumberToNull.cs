/*
 * Solution that sets a ProjektNr or KTrNr column to NULL wherever it holds an empty string, in the
 * table of the migrator given in Data. The column also picks the display name used by Title and
 * Description.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Telrovik.DataMigrationLayer.Solutions
{
	internal class EmptyNumberToNull : Solution
	{
		private readonly string type;

		public EmptyNumberToNull(object data) : base(data)
		{
			if (data is Data d)
			{
				if (d.Column == "ProjektNr")
					type = "Projektnummer";
				else if (d.Column == "KTrNr")
					type = "Kostenträgernummer";
				else
					throw new ArgumentOutOfRangeException(nameof(data));
			}
		}

		public override string Title => type + " entfernen";

		public override string Description => "Entfernt die " + type + " für alle Buchungen, die eine leere " + type + " haben.";


		public override void Run(SqlConnection connection)
		{
			using (var cmd = connection.CreateCommand())
			{
				if (data is Data d)
				{
					// The column is spliced in as a name; the table name comes from the migrator's
					// GetTableName.
					cmd.CommandText = "UPDATE " + d.Migrator.GetTableName() + " SET " + d.Column + " = NULL WHERE " + d.Column + " = ''";
					cmd.ExecuteNonQuery();
				}
			}
		}


		public class Data
		{
			public Data(TableMigrator migrator, string column)
			{
				Migrator = migrator ?? throw new ArgumentNullException(nameof(migrator));
				Column = column ?? throw new ArgumentNullException(nameof(column));
			}

			public TableMigrator Migrator { get; }
			public string Column { get; }


			/// <summary>
			/// Two Data are equal when they hold the same column and migrators that are equal under
			/// default equality; GetHashCode combines the same two fields so it agrees with Equals.
			/// </summary>
			public override bool Equals(object obj)
			{
				return obj is Data datum
					&& EqualityComparer<TableMigrator>.Default.Equals(Migrator, datum.Migrator)
					&& Column == datum.Column;
			}

			public override int GetHashCode()
			{
				var hashCode = -1867126259;
				hashCode = hashCode * -1521134295 + EqualityComparer<TableMigrator>.Default.GetHashCode(Migrator);
				hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Column);
				return hashCode;
			}
		}
	}
}
