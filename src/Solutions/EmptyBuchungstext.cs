/*
 * Solution that sets Text to "[Kein Text]" for bookings with empty or symbol-only text in the
 * table of the TableMigrator given as data.
 */
using System;
using System.Data.SqlClient;

namespace Telrovik.DataMigrationLayer.Solutions
{
	internal class EmptyBuchungstext : Solution
	{
		public EmptyBuchungstext(object data) : base(data)
		{
		}

		public override string Title => "Standardtext einsetzen";

		public override string Description => "Legt den Buchungstext \"[Kein Text]\" für alle Buchungen fest, die keinen Text haben.";


		public override void Run(SqlConnection connection)
		{
			using (var cmd = connection.CreateCommand())
			{
				if (data is TableMigrator migrator)
				{
					string where = string.Empty;
					// Dispatch is on the runtime class name; forecast and plan migrators limit the
					// update to rows whose Belegnr starts "FC " or "Plan ".
					switch (migrator.GetType().Name)
					{
						case "ForecastbuchungMigrator":
							where = "Belegnr LIKE 'FC %'";
							break;
						case "PlanbuchungMigrator":
							where = "Belegnr LIKE 'Plan %'";
							break;
					}
					if (!string.IsNullOrWhiteSpace(where))
						where = " AND " + where;

					// Text counts as empty when it contains none of the listed characters; NULL
					// becomes '' and is replaced too.
					cmd.CommandText = "UPDATE " + migrator.GetTableName() + " SET Text = '[Kein Text]' WHERE ISNULL([Text], '') NOT LIKE '%[0-9a-zA-Z.,\\-_!?€/]%' ESCAPE '\\' " + where;
					cmd.ExecuteNonQuery();
				}
				else
					throw new InvalidOperationException("Es wurde keine gültige Basis angegeben, auf die diese Lösung angewendet werden soll.");
			}
		}
	}
}
