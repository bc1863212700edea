/*
 * Solution that clears the start and end dates of every project flagged as long-term, in one
 * UPDATE on tblProjekte.
 */
using System.Data.SqlClient;

namespace Telrovik.DataMigrationLayer.Solutions
{
	internal class RemoveProjektBeginnEnde : Solution
	{
		public RemoveProjektBeginnEnde(object data) : base(data)
		{
		}

		public override string Title => "Projektbeginn und -ende entfernen";

		public override string Description => "Entfernt bei allen Projekten Beginn- und Enddatum, wenn diese als Langzeitprojekt markiert sind.";


		public override void Run(SqlConnection connection)
		{
			using (var command = connection.CreateCommand())
			{
				// Rows with only one of the two dates set are included, and both dates are nulled.
				command.CommandText = "UPDATE tblProjekte SET ProjektBeginn = NULL, ProjektEnde = NULL WHERE ISNULL(Langzeitprojekt, 0) = 1 AND (ProjektBeginn IS NOT NULL OR ProjektEnde IS NOT NULL)";
				command.ExecuteNonQuery();
			}
		}
	}
}
