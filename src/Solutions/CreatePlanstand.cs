/*
 * Solution that inserts a Planstand row for the DateTime passed as data, stamping the SQL login
 * and the current server time.
 */
using System;
using System.Data.SqlClient;

namespace Telrovik.DataMigrationLayer.Solutions
{
	internal class CreatePlanstand : Solution
	{
		public CreatePlanstand(object data) : base(data)
		{
		}


		public override string Title => "Fehlenden Planstand anlegen";

		public override string Description => string.Format("Legt einen neuen Planstand für {0:g} an.", data);


		public override void Run(SqlConnection connection)
		{
			using (var cmd = connection.CreateCommand())
			{
				// DATEADD subtracts the milliseconds part, so ÄnderungsDatum is stored cut to
				// whole seconds.
				cmd.CommandText = "INSERT INTO tblPlanstände (Planstandsdatum, ÄnderungsUser, ÄnderungsDatum) VALUES(@term, SYSTEM_USER, DATEADD(ms, -DATEPART(ms, CURRENT_TIMESTAMP), CURRENT_TIMESTAMP))";
				// data must be a DateTime; the unboxing cast throws otherwise.
				cmd.Parameters.AddWithValue("@term", (DateTime)data);
				cmd.ExecuteNonQuery();
			}
		}
	}
}
