/*
 * Solution that marks every project with neither a start nor an end date as a long-term project,
 * in one UPDATE on tblProjekte.
 */
using System.Data.SqlClient;

namespace Telrovik.DataMigrationLayer.Solutions
{
	internal class AddLangzeitprojektFlag : Solution
	{
		public AddLangzeitprojektFlag(object data) : base(data)
		{
		}


		public override string Title => "In Langzeitprojekt umwandeln";

		public override string Description => "Stellt alle Projekte auf Langzeitprojekte um, die kein Projektbeginn und -ende angeben.";


		public override void Run(SqlConnection connection)
		{
			using (var command = connection.CreateCommand())
			{
				// ISNULL treats a NULL flag as unset, so such rows are updated too.
				command.CommandText = "UPDATE tblProjekte SET Langzeitprojekt = 1 WHERE ISNULL(Langzeitprojekt, 0) = 0 AND ProjektBeginn IS NULL AND ProjektEnde IS NULL";
				command.ExecuteNonQuery();
			}
		}
	}
}
