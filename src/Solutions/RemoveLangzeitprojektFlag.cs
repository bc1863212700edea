/*
 * Solution that clears the long-term flag on every flagged project that has both a start and an
 * end date, in one UPDATE on tblProjekte.
 */
using System.Data.SqlClient;

namespace Telrovik.DataMigrationLayer.Solutions
{
	internal class RemoveLangzeitprojektFlag : Solution
	{
		public RemoveLangzeitprojektFlag(object data) : base(data)
		{
		}

		public override string Title => "In zeitlich begrenzte Projekte umwandeln";

		public override string Description => "Wandelt alle Langzeitprojekte in zeitliche begrenzte Projekte um, wenn diese Projektbeginn und -ende angeben.";


		public override void Run(SqlConnection connection)
		{
			using (var command = connection.CreateCommand())
			{
				// A NULL flag counts as 0, so such rows are never touched.
				command.CommandText = "UPDATE tblProjekte SET Langzeitprojekt = 0 WHERE ISNULL(Langzeitprojekt, 0) = 1 AND ProjektBeginn IS NOT NULL AND ProjektEnde IS NOT NULL";
				command.ExecuteNonQuery();
			}
		}
	}
}
