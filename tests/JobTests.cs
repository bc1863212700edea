/*
 * Runs the tool's commands on fresh copies of the sample legacy database and checks the printed
 * output and the rows left behind. MigratedSample is an xUnit class fixture, so its migrate run
 * happens once per test class and its target is only queried. Tests that run check, solve or
 * fixrichtext build their own Legacy folder, so their changes stay out of the fixture's target.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Telrovik.DataMigrationLayer.Tests
{
	/// <summary>
	/// The sample migrated once by the start, after its one fault that stops the migration (a
	/// booking date without a Planstand) is repaired.
	/// </summary>
	public sealed class MigratedSample
	{
		public MigratedSample()
		{
			// Legacy runs this row after the sample script. The password pattern gives Muster, PN
			// 1001, the password "muster1001", as RuleTests checks.
			Legacy = new Legacy("INSERT INTO tblPlanstände VALUES ('2024-11-15 00:00:00', 'Nachtrag', NULL, NULL)");
			(ExitCode, Output) = Legacy.Run("migrate", "--passwords", "pattern:{Nachname,,}{PN}");
		}

		internal Legacy Legacy { get; }
		public int ExitCode { get; }
		public string Output { get; }

		public string Query(string sql) => Legacy.Query(Legacy.Target, sql);
	}

	/// <summary>
	/// One test for each job of the start.
	/// </summary>
	public class JobTests : IClassFixture<MigratedSample>
	{
		private readonly MigratedSample migrated;

		public JobTests(MigratedSample migrated)
		{
			this.migrated = migrated;
		}

		[Fact]
		public void Check_prints_a_planted_fault_under_its_migrator_with_its_numbered_solution()
		{
			var (exitCode, output) = new Legacy().Run("check");

			Assert.Equal(0, exitCode);
			// Output lines end in "\n". The migrator name heads the group, the error is indented
			// two spaces and each numbered solution four.
			Assert.Contains("Kostenstellenberechtigung\n  Kostenstellenberechtigung: Kostenstelle 4999 existiert nicht\n    [1] Ungültige Kostenstellenberechtigungen löschen - ", output);
			Assert.DoesNotContain("Nicht implementiert", output);
		}

		[Fact]
		public void Solve_runs_the_numbered_solution_and_the_fault_is_gone()
		{
			var legacy = new Legacy();
			// The solution number is read from this folder's check output rather than fixed, so
			// solve gets the number that check gives for the missing Planstand.
			var number = Regex.Match(legacy.Run("check").Output, @"\[(\d+)\] Fehlenden Planstand anlegen").Groups[1].Value;

			Assert.Equal(0, legacy.Run("solve " + number).ExitCode);

			Assert.Equal("1", Legacy.Query(legacy.Connection, "SELECT COUNT(*) FROM tblPlanstände WHERE Planstandsdatum = '2024-11-15 00:00:00'"));
			// The fault text shows the date as month/day/year; its absence means check no longer
			// reports the fault.
			Assert.DoesNotContain("Planstand \"11/15/2024", legacy.Run("check").Output);
		}

		[Fact]
		public void Migrate_writes_the_legacy_rows_into_the_target()
		{
			Assert.Equal(0, migrated.ExitCode);
			// The last row is the migration's own person. Its null Position becomes '' through
			// IFNULL, which leaves a trailing space.
			Assert.Equal("1001 Muster Max Referent|1002 Beispiel Erika Sachbearbeiterin|1003 Schmidt Jonas Berater|1004 Weber Anna Auszubildende|DBM001 Migrator Database ",
				migrated.Query("SELECT PN || ' ' || Nachname || ' ' || Vorname || ' ' || IFNULL(Position, '') FROM Person ORDER BY PN"));
			Assert.Equal("4100", migrated.Query("SELECT p.Nummer FROM KostenstelleBase c JOIN KostenstelleBase p ON p.Id = c.ParentId WHERE c.Nummer = '4110'"));
			Assert.Equal("4230", migrated.Query("SELECT Nummer FROM KostenstelleBase WHERE DeletedAt IS NOT NULL"));
			Assert.Equal("Honorar Portalkonzept 1200 62100 4210", migrated.Query("SELECT b.Text || ' ' || b.Betrag || ' ' || a.Nummer || ' ' || s.Nummer FROM Buchung b " +
				"JOIN KostenartBase a ON a.Id = b.KostenartId JOIN KostenstelleBase s ON s.Id = b.KostenstelleId WHERE b.Discriminator = 'Istbuchung' AND b.Belegnummer = 'RE-1002'"));
		}

		[Fact]
		public void FixRichText_converts_plain_texts_and_keeps_rich_ones()
		{
			var legacy = new Legacy();
			// fixrichtext runs on a copy of the fixture's migrated target, so the shared target
			// stays as it was migrated.
			File.Copy(Path.Combine(migrated.Legacy.Folder, "target.db"), Path.Combine(legacy.Folder, "target.db"));
			Legacy.Execute(legacy.Target, "UPDATE Artikel SET Beschreibung = 'Mit {Klammer}' WHERE Nummer = 'A-100'");
			var richTexts = Legacy.Query(legacy.Target, "SELECT Beschreibung FROM ProjektBase ORDER BY Id");

			Assert.Equal(0, legacy.Run("fixrichtext").ExitCode);

			// The braces are escaped as ToRichText does, while the ProjektBase texts come back
			// unchanged.
			Assert.Equal(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0 Mit \{Klammer\}}", Legacy.Query(legacy.Target, "SELECT Beschreibung FROM Artikel WHERE Nummer = 'A-100'"));
			Assert.Equal(richTexts, Legacy.Query(legacy.Target, "SELECT Beschreibung FROM ProjektBase ORDER BY Id"));
		}
	}
}
