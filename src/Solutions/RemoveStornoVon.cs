/*
 * Solution that removes the StornoVon link from bookings whenever more than one booking in the
 * scoped rows points to the same original. Data names the table and a WHERE prefix, and Run
 * splices both into the SQL text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Telrovik.DataMigrationLayer.Solutions
{
	internal class RemoveStornoVon : Solution
	{
		private readonly Data solutionData;

		public RemoveStornoVon(object data) : base(data)
		{
			// Anything but a Data, including null, throws at construction.
			if (!(data is Data d))
				throw new ArgumentOutOfRangeException(nameof(data));

			solutionData = d;
		}


		public override string Title => "Stornobeziehung entfernen";

		public override string Description => "Entfernt die Verknüpfung der Stornobuchung zur Originalbuchung. Für die Summen ist diese Zuordnung nicht relevant, die Buchung wird jedoch nicht mehr als Stornobuchung der Originalbuchung angezeigt, sondern als eigenständige Buchung.";


		public override void Run(SqlConnection connection)
		{
			using (var cmd = connection.CreateCommand())
			{
				// The prefix applies only in the subquery that finds shared StornoVon values, so
				// it must be empty or end with a connector such as AND; the outer UPDATE clears
				// every row holding such a value. Example: three rows with StornoVon 7 lose it,
				// while a lone row with StornoVon 8 keeps it.
				cmd.CommandText = "UPDATE " + solutionData.TableName + " SET StornoVon = NULL WHERE StornoVon IN (SELECT StornoVon FROM " + solutionData.TableName + " WHERE " + solutionData.WherePrefix + " StornoVon IS NOT NULL GROUP BY StornoVon HAVING COUNT(*) > 1)";
				cmd.ExecuteNonQuery();
			}
		}


		public class Data : IEquatable<Data>
		{
			public Data(string tableName, string wherePrefix)
			{
				TableName = tableName ?? throw new ArgumentNullException(nameof(tableName));
				WherePrefix = wherePrefix ?? throw new ArgumentNullException(nameof(wherePrefix));
			}


			public string TableName { get; }
			public string WherePrefix { get; }


			public override bool Equals(object obj) => Equals(obj as Data);
			/// <summary>
			/// Equal when table and prefix both match; == and != go through EqualityComparer, which
			/// handles null operands.
			/// </summary>
			public bool Equals(Data other) => other != null && TableName == other.TableName && WherePrefix == other.WherePrefix;
			public override int GetHashCode()
			{
				var hashCode = -498253360;
				hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(TableName);
				hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(WherePrefix);
				return hashCode;
			}

			public static bool operator ==(Data data1, Data data2) => EqualityComparer<Data>.Default.Equals(data1, data2);
			public static bool operator !=(Data data1, Data data2) => !(data1 == data2);
		}
	}
}
