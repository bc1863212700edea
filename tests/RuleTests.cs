/*
 * Checks the rules the jobs rely on, through migrate runs and in-process Check calls on the
 * sample: migrator order and dependencies, selector matching, how rows are migrated, what the
 * checks report and what each offered solution repairs. Most tests read the shared MigratedSample
 * target. The others build their own Legacy with extra SQL that runs after the sample. Check calls
 * that could hang run on a task with a one-minute limit, so a hang fails the test with a
 * TimeoutException instead of blocking the run.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Telrovik.DataAccessLayer;
using Telrovik.DataModels.Staff;
using Xunit;
using static Telrovik.DataMigrationLayer.DataMigrator;

namespace Telrovik.DataMigrationLayer.Tests
{
	/// <summary>
	/// The rules the jobs rest on.
	/// </summary>
	public class RuleTests : IClassFixture<MigratedSample>
	{
		private readonly MigratedSample migrated;

		public RuleTests(MigratedSample migrated)
		{
			this.migrated = migrated;
		}

		/// <summary>
		/// Every concrete TableMigrator subclass in the migration assembly. These give the expected
		/// set of migrator names and the skip list for the login test.
		/// </summary>
		private static readonly Type[] migratorTypes = typeof(TableMigrator).Assembly.GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(TableMigrator))).ToArray();

		[Fact]
		public void Migrators_run_after_the_migrators_they_require_and_PostMigrate_after_all()
		{
			var lines = migrated.Output.Split('\n');
			// The progress lines before the first "=>" line start with a migrator's name. Blank
			// lines give "", which the checks below filter out.
			var order = lines.TakeWhile(l => !l.StartsWith("=>")).Select(l => l.Split(' ')[0]).ToList();

			// Sorting both sides makes this pass only when each migrator ran exactly once and no
			// other name appeared.
			Assert.Equal(migratorTypes.Select(t => t.Name).OrderBy(n => n), order.Where(n => n != "").OrderBy(n => n));
			foreach (var type in migratorTypes)
			{
				foreach (var required in type.GetCustomAttributes<RequiresMigratorAttribute>(true).SelectMany(a => a.RequiredTypes))
				{
					Assert.True(order.IndexOf(required.Name) < order.IndexOf(type.Name), $"{type.Name} runs before {required.Name}");
				}
			}
			// The "=> name" lines all follow the migration lines and name the migrators in the
			// order they were migrated.
			Assert.Equal(order.Where(n => n != ""), lines.Where(l => l.StartsWith("=> ")).Select(l => l.Split(' ')[1]));
		}

		[Fact]
		public async Task Selectors_refuse_a_skip_others_depend_on_match_wildcards_and_select_only()
		{
			var legacy = new Legacy();
			// On the command line, skipping a migrator that others require ends with exit code 1
			// and this message.
			var refused = legacy.Run("check", "--skip", "KostenstelleMigrator");
			var all = legacy.Check().Select(g => g.Key).ToList();

			Assert.Equal(1, refused.ExitCode);
			Assert.Contains("Es gibt Migratoren, die von mindestens einem der zu überspringenden abhängig ist.", refused.Output);
			// In process, the same refusal is an InvalidOperationException.
			await Task.Run(() => Assert.Throws<InvalidOperationException>(() => legacy.Check(MigratorSelectorMode.Skip, "Kostenstelle"))).WaitAsync(TimeSpan.FromMinutes(1));
			// "*" matches any run of characters and "?" matches one, so exactly the two matched
			// groups drop out of the full list.
			Assert.Equal(all.Except(new[] { "KTr-zu-KTr-Umlage", "Kapazitätsverteilung" }), legacy.Check(MigratorSelectorMode.Skip, "*Umlage", "Kapazitäts?erteilung").Select(g => g.Key));
			// Among the selected migrators, only Kostenstellenberechtigung reports errors. A
			// further group here would mean that a migrator outside the selection was checked.
			Assert.Equal(new[] { "Kostenstellenberechtigung" }, legacy.Check(MigratorSelectorMode.SelectedOnly, "Person*", "Kostenstelle*").Select(g => g.Key));
		}

		[Fact]
		public void Check_then_migrate_on_one_migrator_migrates_each_table_once_and_leaves_its_rows_untracked()
		{
			var legacy = new Legacy();
			using (var context = new ControllingContext(legacy.Target))
			{
				// No start ran here, so the target's tables are first created from the context's
				// model.
				TargetTables.Create(context);
				var migrator = new DataMigrator(context, legacy.Connection, new[] { "Personalkategorie" }, MigratorSelectorMode.SelectedOnly);
				// ToList makes the check run in full before StartMigration.
				migrator.Check().ToList();
				migrator.StartMigration();

				// Of the Personalkategorie rows, only the one the migration creates itself stays
				// in the change tracker; the migrated legacy rows do not.
				Assert.Equal(new[] { "Automatisch angelegte Personen" }, context.ChangeTracker.Entries<Personalkategorie>().Select(e => e.Entity.Name));
			}
			Assert.Equal("Auszubildende|Automatisch angelegte Personen|Festangestellte", Legacy.Query(legacy.Target, "SELECT Name FROM Personalkategorie ORDER BY Name"));
		}

		[Fact]
		public void Migrate_takes_categories_without_instructions_locked_statistics_centres_unknown_users_any_case_and_keys_of_both_cost_object_allocations()
		{
			// Adds the Planstand that lets migrate run, the order type Kopierauftrag, a locked
			// statistics cost centre 4160 last changed by the unknown user 'ghost', a
			// Finanzposition mapping written 'saldo' and a cost-object allocation with its key.
			var legacy = new Legacy(
				"INSERT INTO tblPlanstände VALUES ('2024-11-15 00:00:00', 'Nachtrag', NULL, NULL)",
				"INSERT INTO tblAuftragsArten VALUES (5, 'Kopierauftrag', '62200', '4220', 0.1, 1, '2023-01-01 10:00:00', 'mmuster')",
				"INSERT INTO tblLeistungsarten VALUES ('Kopierauftrag', 'Schwarzweiß', 1, 0.1)",
				"INSERT INTO tblHilfen VALUES ('ghost', '9999')",
				"INSERT INTO tblKostenstellen VALUES ('4160', 'X', 'Statistik', NULL, NULL, NULL, '4100', NULL, 1, NULL, 1, 1, 1, '2024-01-01 00:00:00', 'ghost')",
				"INSERT INTO tblFinanzpositionsZuordnung VALUES ('11', '61100', 'saldo', 0)",
				"INSERT INTO tblUmlagen VALUES (7, 3, 0, 'Köpfe auf Beratung', 7, 'tblVerteilungsschlüssel', NULL, '100001', NULL, 1, '2024-01-15 10:00:00', 'mmuster')",
				"INSERT INTO tblUmlagenSchlüssel VALUES (7, 'Köpfe', '100001', NULL)");

			Assert.Equal(0, legacy.Run("migrate", "--skip", "LoginInformation").ExitCode);

			Assert.Equal("Kopierauftrag", Legacy.Query(legacy.Target, "SELECT Name FROM Auftragsart WHERE Name = 'Kopierauftrag'"));
			// The unknown user 'ghost' falls back to the migration's own person, DBM001, as
			// ModifiedBy, and both locks carry over as 1.
			Assert.Equal("1 1 DBM001", Legacy.Query(legacy.Target, "SELECT k.Planungssperre || ' ' || k.Buchungssperre || ' ' || p.PN FROM KostenstelleBase k JOIN Person p ON p.Id = k.ModifiedBy_Id WHERE k.Nummer = '4160'"));
			// The lower-case 'saldo' is accepted, giving one mapping for Finanzposition 11.
			Assert.Equal("1", Legacy.Query(legacy.Target, "SELECT COUNT(*) FROM Finanzpositionszuordnung z JOIN FinanzpositionBase f ON f.Id = z.FinanzpositionId WHERE f.Nummer = '11'"));
			Assert.Equal("3|2", Legacy.Query(legacy.Target, "SELECT w.Wert FROM Kostenträgerwert w JOIN Verteilungsschlüssel s ON s.Id = w.Kostenträgerschlüssel_Id WHERE s.Name = 'Köpfe' ORDER BY w.Id"));
		}

		[Fact]
		public void Logins_get_the_hash_of_the_pattern_or_file_password_or_none()
		{
			var byFile = new Legacy();
			var file = Path.Combine(byFile.Folder, "passwords.txt");
			// The file holds one user and password per line, separated by a tab; only mmuster is
			// listed.
			File.WriteAllText(file, "mmuster\tGeheim 1\n");
			var invalid = new Legacy();
			// Persons and their categories are always migrated first.
			var skip = string.Join(",", migratorTypes.Select(t => t.Name).Where(n => n != "LoginInformationMigrator"));

			Assert.Equal(0, byFile.Run("migrate", "--skip", skip, "--passwords", "file:" + file).ExitCode);
			Assert.Equal(0, invalid.Run("migrate", "--skip", skip, "--passwords", "invalid").ExitCode);

			// The fixture's pattern joins the lower-case surname and the PN: Muster with 1001
			// gives "muster1001".
			Assert.True(IsHashOf(migrated.Query("SELECT PasswordHash FROM LoginInformation WHERE Username = 'mmuster'"), "muster1001"));
			Assert.True(IsHashOf(migrated.Query("SELECT PasswordHash FROM LoginInformation WHERE Username = 'ebeispiel'"), "beispiel1002"));
			// The pattern leaves exactly one login without a hash.
			Assert.Equal("DOM\\jschmidt LoginInformation", migrated.Query("SELECT Username || ' ' || Discriminator FROM LoginInformation WHERE PasswordHash IS NULL"));
			Assert.True(IsHashOf(Legacy.Query(byFile.Target, "SELECT PasswordHash FROM LoginInformation WHERE Username = 'mmuster'"), "Geheim 1"));
			// Logins missing from the file, ebeispiel and DOM\jschmidt, keep a null hash.
			Assert.Equal("ebeispiel|DOM\\jschmidt", Legacy.Query(byFile.Target, "SELECT Username FROM LoginInformation WHERE PasswordHash IS NULL ORDER BY Id"));
			Assert.Equal("3", Legacy.Query(invalid.Target, "SELECT COUNT(*) FROM LoginInformation WHERE PasswordHash IS NULL"));
		}

		[Fact]
		public async Task Checks_report_missing_references_empty_required_fields_all_numbers_and_types_within_their_own_rows()
		{
			var legacy = new Legacy(
				"INSERT INTO tblKostenstellen (KStNr, Typ, KStName, Bereich, Aktuell, KStBereich) VALUES ('4130', 'Q', 'Falscher Typ', 1, 1, '4100'), ('4140', 'b', 'Kleiner Typ', 1, 1, '4100'), ('4150', 'X', 'Statistik', 1, 1, '4100')",
				"INSERT INTO IHKtblPersonalzuordnungSpeichern_Quartale (LfdNr, PN, Basis, KStNr, Aufteilung, Aktuell) VALUES (90, '1001', 'Plan 2025', '4999', 0.1, 1)",
				"INSERT INTO tblUmlagenSchlüssel VALUES (5, 'Kapazität', '100001', '000000')",
				"INSERT INTO tblArtikelplanung VALUES (90, 'Plan 2025', '2024-10-01', 'A-100', '62200', '0000', '110001', NULL, 2025, 4, 1, 'Alle', 1, 1, NULL, NULL, NULL)",
				"INSERT INTO tblPlanungsDaten (LfdNr, Belegnr, Belegdatum, Text, KArtNr, KStNr, KTrNr, Betrag, WJ, Periode, Priorität) VALUES " +
				"(90, 'Plan 2025', '2024-10-01', 'Falsche Kostenart', '99999', '4110', NULL, 1, 2025, 1, 1), (91, 'Plan 2025', '2024-10-01', ' * ', '61100', '0000', 'XYZ', 1, 2025, 13, 1), " +
				"(92, 'FC 2025', '2025-03-31', 'Falsches Jahr', '61100', '4110', NULL, 1, 0, 1, 1)",
				"INSERT INTO tblPlanungsDaten (LfdNr, Belegnr, Belegdatum, Text, KArtNr, KStNr, ProjektNr, Betrag, WJ, Periode, Priorität) VALUES (93, 'FC 2025', '2025-03-31', 'Leeres Projekt', '61100', '4110', '', 1, 2025, 1, 1)",
				"INSERT INTO tblKostenarten (KArtNr, Typ, KArtName, Bilanzposition, Finanzposition, PlanVerteilung, ReWe, ArtikelPlanung, KTrRelevanz, Aktuell) VALUES ('64100', 'B', 'Anlagen', '11', '', 'Winter', 0, 0, 1, 1)",
				"UPDATE tblProjekte SET Projektbereich = '102' WHERE ProjektNr = '100'");

			var errors = (await Task.Run(() => legacy.Check()).WaitAsync(TimeSpan.FromMinutes(1))).ToDictionary(g => g.Key, g => g.Select(e => e.ToString()).ToList());

			// Only 'Q' and 'X' are refused. 4140's lower-case 'b' passes, so the type is compared
			// without regard to case.
			Assert.Equal(new[] { "4130: Der Typ 'Q' ist ungültig.", "4150: Der Typ 'X' ist ungültig." }, errors["Kostenstelle"].Where(e => e.Contains("ist ungültig")));
			// The inserted row with KStNr 4999 is reported under Kapazitätsverteilung.
			Assert.Contains(errors["Kapazitätsverteilung"], e => e.EndsWith("Kostenstelle '4999' existiert nicht"));
			Assert.Contains("5: Der angegebene Kostenträger 000000 existiert nicht.", errors["KTr-zu-KTr-Umlage"]);
			Assert.Contains("90: Ein Alle-Objekt darf nicht unter 'KStNr' angegeben werden.", errors["Artikelplanbuchung"]);
			var plan = errors["Planbuchung"].Where(e => Regex.IsMatch(e, "^9[0-2]:")).ToList();
			// Row 91 collects five errors: its text ' * ' counts as empty, '0000' is both an Alle
			// object and not bookable, 'XYZ' is no cost object, and period 13 is out of range.
			// Sorting makes the order of the checks irrelevant.
			Assert.Equal(new[] {
				"90: Kostenart \"99999\" existiert nicht",
				"91: Das erforderliche Feld 'Text' ist leer.",
				"91: Ein Alle-Objekt darf nicht unter 'KStNr' angegeben werden.",
				"91: Kostenstelle '0000' ist nicht bebuchbar",
				"91: Kostenträger \"XYZ\" existiert nicht",
				"91: Periode 13/2025 ist ungültig" }, plan.OrderBy(e => e));
			// Row 92, with Belegnr 'FC 2025', is checked as a forecast, and its WJ of 0 prints as
			// period 01/0000.
			Assert.Contains("92: Periode 01/0000 ist ungültig", errors["Forecastbuchung"]);
			Assert.Contains("93: Die Projektnummer darf nicht leer sein.", errors["Forecastbuchung"]);
			// An empty project number is an error for forecasts only, so row 93 does not appear
			// under Planbuchung.
			Assert.DoesNotContain("93: Die Projektnummer darf nicht leer sein.", errors["Planbuchung"]);
			// Kostenart 64100, which has an empty Finanzposition and the curve 'Winter', raises no
			// error. GetValueOrDefault covers the case where the group is absent.
			Assert.DoesNotContain(errors.GetValueOrDefault("Kostenart", new List<string>()), e => e.StartsWith("64100"));
			// Pointing project 100's Projektbereich at 102 is reported as an endless reference.
			Assert.Contains(errors["Projekt"], e => e.Contains("Endlosreferenz"));
		}

		[Fact]
		public void Parents_follow_the_longest_number_prefix_unless_overridden_and_footer_sums_are_set()
		{
			// The longest existing prefix of 4111 is 41, which is bookable, so check refuses 41 as
			// its parent.
			var checkedParents = new Legacy("INSERT INTO tblBilanzposition (Bilanzposition, Typ, Bezeichnung, Anzeigen, Soll) VALUES ('4111', 'B', 'Unter bebuchbar', 1, 1)").Check();

			Assert.Contains("4111: Das übergeordnete Objekt '41' ist vom Typ bebuchbar.", checkedParents.Single(g => g.Key == "Bilanzposition").Select(e => e.ToString()));
			// Under the prefix rule, 311 has both 31 and 3 as prefixes and takes the longer one,
			// 31. Pairs such as 3>5 and 5>6 show overridden parents.
			Assert.Equal("11>1|21>2|3>5|31>3|311>31|4>5|41>4|42>4|43>4|5>6",
				migrated.Query("SELECT c.Nummer || '>' || p.Nummer FROM BilanzpositionBase c JOIN BilanzpositionBase p ON p.Id = c.ParentId ORDER BY c.Nummer"));
			Assert.Equal("3|31|311|4|41|42|43|5|6", migrated.Query("SELECT Nummer FROM BilanzpositionBase WHERE HasFooterSum ORDER BY Nummer"));
			Assert.Equal("1>90|10>1|11>1|2>90|21>2|22>2|23>2|90>99",
				migrated.Query("SELECT c.Nummer || '>' || p.Nummer FROM FinanzpositionBase c JOIN FinanzpositionBase p ON p.Id = c.ParentId ORDER BY c.Nummer"));
		}

		[Fact]
		public void Reversals_point_at_the_booking_they_reverse_over_several_levels()
		{
			// Two reversals can point at one booking, and a reversal of a reversal points at the
			// reversal it cancels, not at the original booking.
			Assert.Equal("Storno Gründungsgebühren>Gründungsgebühren|Storno Honorar>Honorar Portalkonzept|Storno Honorar doppelt>Honorar Portalkonzept|Storno des Stornos>Storno Gründungsgebühren",
				migrated.Query("SELECT b.Text || '>' || o.Text FROM Buchung b JOIN Buchung o ON o.Id = b.StorniertId WHERE b.Discriminator = 'Istbuchung' ORDER BY b.Text"));
		}

		[Fact]
		public void Capacities_and_seasonal_curves_are_exact_fractions()
		{
			// Shares are stored reduced, as numerator and denominator columns: 4/5, and 1/1 for a
			// whole share. BasisType 0 and 2 print as Plan and Ist.
			Assert.Equal("4110 Plan 2025 4/5|4110 Ist 2024 1/1|4210 Plan 2025 1/1",
				migrated.Query("SELECT s.Nummer || ' ' || CASE k.BasisType WHEN 0 THEN 'Plan' WHEN 2 THEN 'Ist' ELSE k.BasisType END || ' ' || k.BasisYear || ' ' || k.Anteil_Numerator || '/' || k.Anteil_Denominator " +
					"FROM Kostenstellenkapazität k JOIN Person p ON p.Id = k.Person_Id JOIN KostenstelleBase s ON s.Id = k.KostenstelleId WHERE p.PN IN ('1001', '1002') AND k.BasisYear IN (2024, 2025) AND k.BasisType IN (0, 2) ORDER BY k.Id"));
			Assert.Equal("3/8", migrated.Query("SELECT v.Anteil_Numerator || '/' || v.Anteil_Denominator FROM Kapazitätsverteilung v JOIN ProjektBase p ON p.Id = v.ProjektId WHERE p.Nummer = '101' AND v.Kommentar = 'Schwerpunkt Portal'"));
			Assert.Equal("Sommer 5 1/4|Winter 1 1/8",
				migrated.Query("SELECT s.Name || ' ' || v.Monat || ' ' || v.Anteil_Numerator || '/' || v.Anteil_Denominator FROM SaisonkurveVerteilung v JOIN Saisonkurve s ON s.Id = v.Saisonkurve_Id WHERE v.Monat IN (1, 5) ORDER BY s.Name, v.Monat"));
		}

		[Fact]
		public void Each_solution_repairs_the_rows_it_is_offered_for()
		{
			// Adds an inactive row (Aktuell 0) with a share of 0.4 for PN 1002, which the repairs
			// must leave alone.
			var legacy = new Legacy("INSERT INTO IHKtblPersonalzuordnungSpeichern_Quartale VALUES (12, '1002', 'Plan 2025', NULL, '4210', '110001', NULL, 0.4, NULL, 0, '2024-09-01 12:00:00', 'Muster, Max')");
			// One error of each message, so each solution runs once for each kind of fault.
			var offered = legacy.Check().SelectMany(g => g).Where(e => e.GetType().IsGenericType).GroupBy(e => e.Error).Select(g => g.First()).ToList();

			// An error whose type is generic offers a solution. Its type argument is the Solution
			// class, which is built from the error's Data.
			foreach (var error in offered)
			{
				// Each solution gets its own opened connection. This SqlConnection hands the SQL
				// on to SQLite against the legacy file.
				using (var connection = new SqlConnection(legacy.Connection))
				{
					connection.Open();
					((Solution)Activator.CreateInstance(error.GetType().GetGenericArguments()[0], error.Data)).Run(connection);
				}
			}

			Assert.Equal(10, offered.Select(e => e.GetType().GetGenericArguments()[0]).Distinct().Count());
			Assert.DoesNotContain(legacy.Check().SelectMany(g => g), e => e.GetType().IsGenericType);
			// Repair results: the amount is 100.13, the empty text is set to "[Kein Text]", PN
			// 1002 has one active row with a share of 0.3, row 12 is untouched, Langzeitprojekt is
			// set, and project 104's ProjektBeginn is emptied, which Query prints as "".
			Assert.Equal("100.13", Legacy.Query(legacy.Connection, "SELECT Betrag FROM tblPlanungsDaten WHERE LfdNr = 4"));
			Assert.Equal("[Kein Text]", Legacy.Query(legacy.Connection, "SELECT Text FROM tblPlanungsDaten WHERE LfdNr = 5"));
			Assert.Equal("0.3", Legacy.Query(legacy.Connection, "SELECT ROUND(SUM(Aufteilung), 10) FROM IHKtblPersonalzuordnungSpeichern_Quartale WHERE PN = '1002' AND KTrNr = '110001' AND Basis = 'Plan 2025' AND Aktuell = 1 GROUP BY PN HAVING COUNT(*) = 1"));
			Assert.Equal("0.4", Legacy.Query(legacy.Connection, "SELECT Aufteilung FROM IHKtblPersonalzuordnungSpeichern_Quartale WHERE LfdNr = 12"));
			Assert.Equal("True", Legacy.Query(legacy.Connection, "SELECT Langzeitprojekt FROM tblProjekte WHERE ProjektNr = '103'"));
			Assert.Equal("", Legacy.Query(legacy.Connection, "SELECT ProjektBeginn FROM tblProjekte WHERE ProjektNr = '104'"));
		}

		private static bool IsHashOf(string stored, string password)
		{
			// The stored value is a Base64 salt and a Base64 key joined by ':'. The key is
			// recomputed with PBKDF2 using SHA-256, 100000 iterations and 32 bytes, and then
			// compared.
			var parts = stored.Split(':');
			return parts[1] == Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 100000, HashAlgorithmName.SHA256, 32));
		}
	}
}
