/*
 * Solution that deletes every tblUmlagenSchlüssel row whose An equals the Quellkostenträger of the
 * tblUmlagen row with the same UmlagenNr.
 */
using System.Data.SqlClient;

namespace Telrovik.DataMigrationLayer.Solutions
{
	internal class RemoveTargetFromUmlage : Solution
	{
		public RemoveTargetFromUmlage(object data) : base(data)
		{
		}


		public override string Title => "Quellkostenträger aus Zielen entfernen";

		public override string Description => "In jeder Kostenträger-zu-Kostenträger-Umlage wird aus den Zielen der Kostenträger entfernt, der auch in der Quelle der jeweiligen Umlage angegeben ist.";


		public override void Run(SqlConnection connection)
		{
			using (var cmd = connection.CreateCommand())
			{
				// The correlated EXISTS covers every Umlage in one statement; key rows without
				// such a match are kept.
				cmd.CommandText = "DELETE s FROM tblUmlagenSchlüssel s WHERE EXISTS (SELECT 1 FROM tblUmlagen r WHERE r.UmlagenNr = s.UmlagenNr AND r.Quellkostenträger = s.An)";
				cmd.ExecuteNonQuery();
			}
		}
	}
}
