/*
 * Solution that deletes permission rows whose column holds a given key. The constructor maps the
 * Data's table and column to display names for Title and Description, while Run builds the DELETE
 * from the raw names and passes only the key as a parameter.
 */
using System;
using System.Data.SqlClient;

namespace Telrovik.DataMigrationLayer.Solutions
{
	internal class DeleteInvalidReference : Solution
	{
		private readonly string tableName;
		private readonly string columnName;
		private readonly string key;

		public DeleteInvalidReference(object data) : base(data)
		{
			if (data is Data d)
			{
				key = d.Key;
				switch (d.Table)
				{
					case "tblBerechtigungKArt":
					case "tblUserKArt":
						tableName = "Kostenartberechtigungen";
						columnName = "Kostenartnummer";
						break;
					case "tblBerechtigungKSt":
						tableName = "Kostenstellenberechtigungen";
						columnName = "Kostenstellennummer";
						break;
					case "tblBerechtigungKTr":
						tableName = "Kostenträgerberechtigungen";
						columnName = "Kostenträgernummer";
						break;
					default:
						// Only the four listed tables are accepted; any other name throws at
						// construction.
						throw new ArgumentOutOfRangeException(nameof(data));
				}
				// PN overrides the display name; any other column keeps the name chosen per table.
				if (d.Column == "PN")
					columnName = "Person";
			}
		}


		public override string Title => "Ungültige " + tableName + " löschen";
		public override string Description => "Löscht alle " + tableName + " mit der " + columnName + " '" + key + "'.";


		public override void Run(SqlConnection connection)
		{
			using (var command = connection.CreateCommand())
			{
				// When data is not a Data, nothing is executed.
				if (data is Data d)
				{
					command.CommandText = "DELETE FROM " + d.Table + " WHERE " + d.Column + " = @key";
					command.Parameters.AddWithValue("@key", d.Key);
					command.ExecuteNonQuery();
				}
			}
		}


		/// <summary>
		/// Key to match plus the table and column to match it in; all three must be non-null.
		/// </summary>
		public struct Data
		{
			public Data(string key, string table, string column)
			{
				Key = key ?? throw new ArgumentNullException(nameof(key));
				Table = table ?? throw new ArgumentNullException(nameof(table));
				Column = column ?? throw new ArgumentNullException(nameof(column));
			}


			public string Key { get; }
			public string Table { get; }
			public string Column { get; }
		}
	}
}
