/*
 * Solution that merges current capacity-allocation rows agreeing on PN, Basis, KStNr, KTrNr,
 * ProjektNr and, in the quarter table, Quartal; bases beginning "MFPlan " are skipped.
 * GetDuplicateItems uses the quarter table when it exists, otherwise the plain table, and yields
 * one item per duplicate group with its lowest LfdNr and summed Aufteilung. Run reads every item
 * before opening a transaction, writes each sum onto the lowest row and deletes the group's other
 * rows. Any failure rolls back the changes of all groups.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Telrovik.DataMigrationLayer.Solutions
{
	internal class GroupKapazitätsverteilungen : Solution
	{
		private const string tableName = "tblPersonalzuordnungSpeichern";
		private const string quartalTableName = "IHKtblPersonalzuordnungSpeichern_Quartale";

		public GroupKapazitätsverteilungen(object data) : base(data)
		{
		}


		public override string Title => "Gleiche Kapazitätsverteilungen zusammenfassen";

		public override string Description => "Summiert die Anteile gleicher Kapazitäten und fasst diese zu einem Eintrag zusammen.";


		public override void Run(SqlConnection connection)
		{
			// ToArray runs the lazy query to the end and closes its readers before the transaction
			// begins and the update and delete commands run on this connection.
			var items = GetDuplicateItems(connection).ToArray();
			var transaction = connection.BeginTransaction();
			try
			{
				foreach (var item in items)
				{
					// Example: rows LfdNr 5 (0.3) and 9 (0.2) form one item with LfdNr 5 and
					// Aufteilung 0.5; row 5 is set to 0.5 and row 9 is deleted below.
					using (SqlCommand cmd = new SqlCommand("UPDATE " + item.Table + " SET Aufteilung = @p0 WHERE LfdNr = @p1", connection, transaction))
					{
						cmd.Parameters.AddWithValue("@p0", item.Aufteilung);
						cmd.Parameters.AddWithValue("@p1", item.LfdNr);
						cmd.ExecuteNonQuery();
					}

					// The quarter table also groups by Quartal, so the delete must stay within the
					// same quarter, with NULL matching NULL.
					var where = item.Table == quartalTableName ? " AND ((Quartal IS NULL AND @p_Quartal IS NULL) OR Quartal = @p_Quartal)" : string.Empty;
					// Removes every other current row of the group; it matches KTrNr and ProjektNr
					// NULL-to-NULL just as GROUP BY treated them, so all rows that were summed, and
					// only those, are deleted.
					using (SqlCommand cmd = new SqlCommand("DELETE FROM " + item.Table +
						" WHERE LfdNr != @p_LfdNr AND Aktuell = 1 AND PN = @p_PN AND Basis = @p_Basis" + where + " AND KStNr = @p_KStNr AND ((@p_KTrNr IS NULL AND KTrNr IS NULL) OR KTrNr = @p_KTrNr) AND ((@p_ProjektNr IS NULL AND ProjektNr IS NULL) OR ProjektNr = @p_ProjektNr)", connection, transaction))
					{
						cmd.Parameters.AddWithValue("@p_LfdNr", item.LfdNr);
						cmd.Parameters.AddWithValue("@p_PN", item.PN);
						cmd.Parameters.AddWithValue("@p_Basis", item.Basis);
						cmd.Parameters.AddWithValue("@p_KStNr", item.KStNr);
						cmd.Parameters.AddWithValue("@p_KTrNr", (object)item.KTrNr ?? DBNull.Value);
						cmd.Parameters.AddWithValue("@p_ProjektNr", (object)item.ProjektNr ?? DBNull.Value);
						// @p_Quartal is only referenced, and so only added, for the quarter table.
						if (!string.IsNullOrWhiteSpace(where))
							cmd.Parameters.AddWithValue("@p_Quartal", (object)item.Quartal ?? DBNull.Value);
						cmd.ExecuteNonQuery();
					}
				}

				transaction.Commit();
			}
			catch
			{
				transaction.Rollback();
				throw;
			}
		}

		private static IEnumerable<Item> GetDuplicateItems(SqlConnection connection)
		{
			// Only one of the two tables is examined per run.
			if (GetHasQuartals(connection))
			{
				using (var query = connection.CreateCommand())
				{
					// Rows whose Basis begins "MFPlan " take no part in grouping and so are never
					// merged.
					query.CommandText = "SELECT MIN(LfdNr), PN, Basis, Quartal, KStNr, KTrNr, ProjektNr, SUM(Aufteilung) FROM IHKtblPersonalzuordnungSpeichern_Quartale WHERE Aktuell = 1 AND Basis NOT LIKE 'MFPlan %' GROUP BY PN, Basis, Quartal, KStNr, KTrNr, ProjektNr HAVING COUNT(*) > 1";
					using (var reader = query.ExecuteReader())
						while (reader.Read())
							yield return new Item(quartalTableName, reader[0].To<int>(), reader[1].To<string>(), reader[2].To<string>(), reader[3] is DBNull ? null : (string)reader[3], reader[4].To<string>(), reader[5].To<string>(), reader[6].To<string>(), reader[7].To<double>());
				}
			}
			else
			{
				using (var query = connection.CreateCommand())
				{
					query.CommandText = "SELECT MIN(LfdNr), PN, Basis, KStNr, KTrNr, ProjektNr, SUM(Aufteilung) FROM tblPersonalzuordnungSpeichern WHERE Aktuell = 1 AND Basis NOT LIKE 'MFPlan %' GROUP BY PN, Basis, KStNr, KTrNr, ProjektNr HAVING COUNT(*) > 1";
					using (var reader = query.ExecuteReader())
						while (reader.Read())
							yield return new Item(tableName, reader[0].To<int>(), reader[1].To<string>(), reader[2].To<string>(), null, reader[3].To<string>(), reader[4].To<string>(), reader[5].To<string>(), reader[6].To<double>());
				}
			}
		}
		/// <summary>
		/// True when a base table named IHKtblPersonalzuordnungSpeichern_Quartale exists, judged by
		/// whether the schema query returns any row.
		/// </summary>
		private static bool GetHasQuartals(SqlConnection connection)
		{
			using (var cmd = connection.CreateCommand())
			{
				cmd.CommandText = "SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_NAME='IHKtblPersonalzuordnungSpeichern_Quartale'";
				using (var reader = cmd.ExecuteReader())
					return reader.HasRows;
			}
		}

		/// <summary>
		/// One duplicate group: its source table, the group keys, the lowest LfdNr and the summed
		/// Aufteilung; Quartal is null for the plain table.
		/// </summary>
		private struct Item
		{
			public Item(string table, int lfdNr, string pn, string basis, string quartal, string kStNr, string kTrNr, string projektNr, double aufteilung) : this()
			{
				Table = table;
				LfdNr = lfdNr;
				PN = pn;
				Basis = basis;
				Quartal = quartal;
				KStNr = kStNr;
				KTrNr = kTrNr;
				ProjektNr = projektNr;
				Aufteilung = aufteilung;
			}

			public string Table { get; }
			public int LfdNr { get; }
			public string PN { get; }
			public string Basis { get; }
			public string Quartal { get; }
			public string KStNr { get; }
			public string KTrNr { get; }
			public string ProjektNr { get; }
			public double Aufteilung { get; }
		}
	}
}
