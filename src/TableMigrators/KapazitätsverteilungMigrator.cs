/*
 * Migrates current per-person capacity allocations, excluding bases that start with 'MFPlan', into
 * Kostenstellenkapazität records that own Kapazitätsverteilung children. BaseQuery defines the
 * source rows and is shared by the validation queries in GetErrors and by MigrateTable. Each check
 * is a SQL query over those rows, whose results become CheckError messages labelled mostly by
 * GetItemKey. MigrateTable groups rows by person, basis/quarter and cost center, and scales each
 * cost center's summed share by the person's part-time factor. That factor comes from the
 * quarterly personnel table when it exists, otherwise from the person's current Teilzeit.
 */
using Telrovik.DataMigrationLayer.Extensions;
using Telrovik.DataMigrationLayer.Solutions;
using Telrovik.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
	using BasisType = DataModels.Controlling.BasisType;
	using Kapazitätsverteilung = DataModels.Controlling.Kapazitäten.Kapazitätsverteilung;
	using Kostenstelle = DataModels.Business.Kostenstelle;
	using Kostenstellenkapazität = DataModels.Controlling.Kapazitäten.Kostenstellenkapazität;
	using Kostenträger = DataModels.Business.Kostenträger;
	using Person = DataModels.Staff.Person;
	using Projekt = DataModels.Business.Projekt;

	[DisplayName("Kapazitätsverteilung")]
	[RequiresMigrator(typeof(KostenstelleMigrator), typeof(KostenträgerMigrator), typeof(ProjektMigrator))]
	class KapazitätsverteilungMigrator : TableMigrator
	{
		const string tableName = "tblPersonalzuordnungSpeichern";
		/// <summary>
		/// Read only when HasQuartals finds this table; GetWithoutTeilzeit also queries it
		/// directly.
		/// </summary>
		const string quartalTableName = "IHKtblPersonalzuordnungSpeichern_Quartale";
		/// <summary>
		/// Its presence switches both GetWithoutTeilzeit and the part-time source used by
		/// MigrateTable.
		/// </summary>
		const string quartalPersonaldatenTableName = "IHKtblPersonaldaten_QUARTALE";

		public KapazitätsverteilungMigrator(DataMigrator migrator)
			: base(migrator)
		{
		}

		protected override string KeyField
		{
			get { return "LfdNr"; }
		}

		protected override string TableName
		{
			get { return tableName; }
		}

		/// <summary>
		/// Both branches return the same columns; the plain table has no quarter or note, so empty
		/// strings fill Quartal and Notiz and later code treats both sources alike. Reading this
		/// property runs the HasQuartals schema query each time.
		/// </summary>
		private string BaseQuery => HasQuartals
			? "SELECT " + KeyField + ", PN, Basis, Quartal, KStNr, KTrNr, ProjektNr, CAST(Aufteilung AS decimal(6,4)) AS Aufteilung, ÄnderungsDatum, ÄnderungsUser, Notiz FROM " + quartalTableName + " WHERE Aktuell = 1 AND Basis NOT LIKE 'MFPlan%'"
			: "SELECT " + KeyField + ", PN, Basis, '' AS Quartal, KStNr, KTrNr, ProjektNr, CAST(Aufteilung AS decimal(6,4)) AS Aufteilung, ÄnderungsDatum, ÄnderungsUser, '' AS Notiz FROM tblPersonalzuordnungSpeichern WHERE Aktuell = 1 AND Basis NOT LIKE 'MFPlan%'";

		public override IEnumerable<CheckError> GetErrors()
		{
			// Parenthesised so the person reference check can use it as a derived table.
			string baseQuery = "(" + BaseQuery + ")";
			return CheckReference<PersonMigrator>("Person", baseQuery)
				.Concat(CheckReference("Kostenstelle", "tblKostenstellen", "KStNr", false, "Typ='B' OR Typ='X'", KostenstelleMigrator.BaseNumber))
				.Concat(CheckReference("Kostenträger", "tblKostenträger", "KTrNr", true, "Typ='B'", KostenträgerMigrator.BaseNumber))
				.Concat(CheckReference("Projekt", "tblProjekte", "ProjektNr", true, "Typ='B'", ProjektMigrator.BaseNumber))
				.Concat(GetMultipleBase())
				.Concat(GetTooMuch())
				.Concat(GetWithoutTeilzeit())
				.Concat(GetOutsideProjektZeitraum())
				.Concat(GetErrors(e => new CheckError(GetItemKey(e), "Der Verteilungswert ist kleiner 0."), "Aufteilung < 0", "PN", "Basis", "KStNr", "KTrNr", "ProjektNr", "Aufteilung"));
		}

		/// <summary>
		/// Builds up to three checks for one reference column: use of the "all" object given by
		/// baseNumber, an empty value, and a key missing from referenceTable under the where
		/// filter. With allowNull, empty keys are skipped by the first and third checks and the
		/// empty-value check is dropped.
		/// </summary>
		private IEnumerable<CheckError> CheckReference(string displayName, string referenceTable, string keyColumn, bool allowNull, string where, string baseNumber)
		{
			// Starts with a space and ends with AND, so it slots between "WHERE" and the following
			// condition, e.g. "WHERE KTrNr IS NOT NULL AND KTrNr = ...".
			string notNull = allowNull ? " " + keyColumn + " IS NOT NULL AND" : "";
			var allError = GetDatabaseRows(
				"SELECT PN, Basis, Quartal " +
				"FROM (" + BaseQuery + ") b " +
				"WHERE" + notNull + " " + keyColumn + " = '" + baseNumber + "'")
				.Select(i =>
					new CheckError(GetItemKey(i), "Ein Alle-Objekt darf nicht unter " + displayName + " angegeben werden."));
			// A value counts as empty when it contains none of the bracketed characters (letters,
			// digits or the listed punctuation); NULL becomes '' first. The backslash escape makes
			// the hyphen literal.
			var npError = GetDatabaseRows(
				"SELECT PN, Basis, Quartal " +
				"FROM (" + BaseQuery + ") b " +
				@"WHERE ISNULL([" + keyColumn + @"], '') NOT LIKE '%[0-9a-zA-Z.,\-_!?€/]%' ESCAPE '\'")
				.Select(i =>
					new CheckError(GetItemKey(i), "Das erforderliche Feld '" + displayName + "' ist leer."));
			// Existence is tested against the filtered reference rows, so a key whose row fails
			// the where clause (e.g. a type other than 'B') is reported as missing.
			var refError = GetDatabaseRows(
				"SELECT PN, Basis, Quartal, " + keyColumn + " " +
				"FROM (" + BaseQuery + ") b " +
				"WHERE" + notNull + " NOT EXISTS (" +
					"SELECT " + keyColumn + " " +
					"FROM " + referenceTable + " ref " +
					"WHERE ref." + keyColumn + " = b." + keyColumn + " AND (" + where + ")" +
				")")
				.Select(i =>
					new CheckError(GetItemKey(i), string.Format("{0} '{1}' existiert nicht", displayName, i[keyColumn])));
			var errors = allError.Concat(refError);
			if (!allowNull)
				errors = errors.Concat(npError);
			return errors;
		}
		/// <summary>
		/// Builds a readable label from whatever columns the row carries: person or "Eintrag",
		/// basis, optional quarter, the non-empty reference numbers and the share as a percentage.
		/// </summary>
		private static string GetItemKey(IDictionary<string, object> i)
		{
			var key = new StringBuilder();
			key.Append(i.TryGetValue("PN", out var pn) ? string.Format("Person {0}", pn) : "Eintrag");
			key.Append(" in ");
			key.Append(i["Basis"]);
			if (i.TryGetValue("Quartal", out object quartalObj) && quartalObj is string quartal && !string.IsNullOrEmpty(quartal))
			{
				key.Append(" ");
				key.Append(quartal);
			}
			// The first non-empty reference is introduced with " auf ", each later one with ", ".
			bool wroteOn = false;
			foreach (var tag in new[] { "KStNr", "KTrNr", "ProjektNr" })
			{
				if (i.TryGetValue(tag, out var val) && val is string str && !string.IsNullOrEmpty(str))
				{
					if (!wroteOn) { wroteOn = true; key.Append(" auf "); }
					else key.Append(", ");
					switch (tag)
					{
						case "KStNr": key.Append("Kostenstelle"); break;
						case "KTrNr": key.Append("Kostenträger"); break;
						case "ProjektNr": key.Append("Projekt"); break;
					}
					key.Append(" ");
					key.Append(str);
				}
			}
			// Appended only when the share is boxed as a double.
			if (i.TryGetValue("Aufteilung", out object aufObj) && aufObj is double aufteilung)
			{
				key.Append(string.Format(" (Wert: {0:P2})", aufteilung));
			}
			return key.ToString();
		}

		/// <summary>
		/// Flags person/basis/quarter groups whose shares exceed 1; e.g. 0.6 + 0.5 is reported as a
		/// sum of 110.00 %.
		/// </summary>
		private IEnumerable<CheckError> GetTooMuch()
		{
			return GetDatabaseRows(
				"SELECT PN, Basis, Quartal, " +
				"SUM(CAST(Aufteilung AS  decimal(6,4))) AS Sum " +
				"FROM (" + BaseQuery + ") t " +
				"GROUP BY PN, Basis, Quartal " +
				"HAVING SUM(CAST(Aufteilung AS  decimal(6,4))) > 1")
				.Select(i => new CheckError(
					string.Format("Person {0} in {1} (Summe: {2:P2})", i["PN"], i["Basis"], i["Sum"].To<decimal>()),
					"Die Kapazitäten ergeben mehr als 100%."));
		}

		/// <summary>
		/// Reports rows repeating the same cost center, cost object and project for one person and
		/// basis. MigrateTable's SingleOrDefault throws when two such rows have neither cost object
		/// nor project.
		/// </summary>
		private IEnumerable<CheckError> GetMultipleBase()
		{
			return GetDatabaseRows(
				"SELECT PN, Basis, Quartal, KStNr, KTrNr, ProjektNr, " +
				"COUNT(*) AS [Count] " +
				"FROM (" + BaseQuery + ") t " +
				"GROUP BY PN, Basis, Quartal, KStNr, KTrNr, ProjektNr " +
				"HAVING COUNT(*) > 1")
				.Select<IDictionary<string, object>, CheckError<GroupKapazitätsverteilungen>>(i =>
				{
					// Marks entries that sit directly on the cost center, with neither cost object
					// nor project.
					var kostenträgerHinweis = string.IsNullOrEmpty(Cast<string>(i["KTrNr"])) && string.IsNullOrEmpty(Cast<string>(i["ProjektNr"])) ? " (direkt der Kostenstelle zugeordnet)" : string.Empty;
					// The joiner depends on whether a project follows, giving "Kostenstelle 'A',
					// Kostenträger 'B' und Projekt 'C'" or "Kostenstelle 'A' und Kostenträger
					// 'B'".
					var kostenträger = Cast<string>(i["KTrNr"])?.Length > 0 ? 
						((string.IsNullOrEmpty(Cast<string>(i["ProjektNr"])) ? " und" : ",") + string.Format(" Kostenträger '{0}'", i["KTrNr"]))
						: string.Empty;
					var projekt = Cast<string>(i["ProjektNr"])?.Length > 0 ? string.Format(" und Projekt '{0}'", i["ProjektNr"]) : string.Empty;
					var quartal = i["Quartal"].To<string>();
					if (!string.IsNullOrEmpty(quartal))
						quartal = " " + quartal;
					return new CheckError<GroupKapazitätsverteilungen>(
						string.Format("{0} Einträge für Person {1} in {2}{3}: Kostenstelle '{4}'{5}{6}{7}", i["Count"].To<int>(), i["PN"], i["Basis"], quartal, i["KStNr"], kostenträgerHinweis, kostenträger, projekt),
						"Es liegen mehrere Einträge mit den gleichen Grundobjekten für eine Person in einer Basis vor. Fassen Sie diese Einträge zu einem zusammen.");
				});
		}

		/// <summary>
		/// Predicts the exceptions thrown by getTeilzeit in MigrateTable: capacities for a person,
		/// basis and quarter with no matching personnel row. ISNULL lets NULL quarters match each
		/// other.
		/// </summary>
		private IEnumerable<CheckError> GetWithoutTeilzeit()
		{
			if (!HasQuartalPersonaldaten) {
				return new CheckError[0];
			}
			return GetDatabaseRows(
				"SELECT PN, Basis, Quartal " +
				"FROM " + quartalTableName + " " +
				"WHERE NOT EXISTS (" +
					"SELECT 1 FROM " + quartalPersonaldatenTableName + " WHERE " + quartalTableName + ".PN = " + quartalPersonaldatenTableName + ".PN AND " + quartalTableName + ".Basis = " + quartalPersonaldatenTableName + ".Basis AND ISNULL(" + quartalTableName + ".Quartal, '') = ISNULL(" + quartalPersonaldatenTableName + ".Quartal, '')" +
				") " +
				"GROUP BY PN, Basis, Quartal")
				.Select(e => new CheckError(
					string.Format("PN {0} in {1}", e["PN"], e["Basis"]) + (!string.IsNullOrEmpty(e["Quartal"].To<string>()) ? string.Format(" ({0})", e["Quartal"]) : ""),
					"Für eine Basis liegen Personalkapazitäten, aber keine Personaldaten vor."));
		}

		/// <summary>
		/// For projects that are not long-term, the year is taken from the last four characters of
		/// Basis; a basis ending in 2019 against a project running 2020 to 2022 is reported.
		/// </summary>
		private IEnumerable<CheckError> GetOutsideProjektZeitraum()
		{
			return GetDatabaseRows(
				"SELECT PN, Basis, Quartal, t.ProjektNr, ProjektBeginn, ProjektEnde " +
				"FROM (" + BaseQuery + ") t " +
				"JOIN tblProjekte p " +
				"ON t.ProjektNr = p.ProjektNr " +
				"WHERE LangzeitProjekt = 0 AND " +
				"CAST(RIGHT(Basis, 4) AS int) NOT BETWEEN YEAR(ProjektBeginn) AND YEAR(ProjektEnde) " +
				"GROUP BY PN, Basis, Quartal, t.ProjektNr, p.ProjektBeginn, p.ProjektEnde")
				.Select(e => new CheckError(
					string.Format("PN {0} in {1}", e["PN"], e["Basis"]) + (!string.IsNullOrEmpty(e["Quartal"].To<string>()) ? string.Format(" ({0})", e["Quartal"]) : ""),
					string.Format("Die Basis befindet sich außerhalb des Projektzeitraums von Projekt {0} ({1:d} - {2:d}).", e["ProjektNr"], e["ProjektBeginn"], e["ProjektEnde"])));
		}

		public override void MigrateTable(IProgress<double> progress = null)
		{
			// Dictionary lookup by PN at the grouping below throws if a row's person was not
			// loaded.
			var persons = Context.Set<Person>().ToDictionary(p => p.PN);
			var rows = GetDatabaseRows(BaseQuery);
			// Total row count, used to report progress once per row.
			var count = (double)rows.Count();
			var progCounter = 0;

			var kostenstellen = GetBaseObjects<Kostenstelle>();
			var kostenträger = GetBaseObjects<Kostenträger>();
			var projekte = GetBaseObjects<Projekt>();

			var groups = rows.GroupBy(v => persons[v["PN"].To<string>()]);

			// Fallback used without quarterly personnel data; it ignores basis and quarter.
			decimal GetCurrentTeilzeit(Person person, BasisType basisType, short year, int? quartal)
			{
				return person.Teilzeit;
			}

			// einbeziehen der Personaldaten der Quartale wenn vorhanden, ansonsten wird die akutelle Teilzeit genommen
			var personTeilzeits = GetTeilzeitQuartal();
			// With quarterly data, a missing person or missing basis/quarter entry aborts the
			// migration with an exception instead of falling back.
			var getTeilzeit = personTeilzeits != null
				? (new Func<Person, BasisType, short, int?, decimal>((person, basisType, year, quartal) =>
				{
					if (!personTeilzeits.TryGetValue(person.PN, out var teilzeiten)) {
						throw new Exception($"Für die Person {person.PN} liegen keine Personaldaten vergangener Basen vor.");
					}
					if (!teilzeiten.TryGetValue((basisType, year, quartal), out var teilzeit)) {
						throw new Exception($"Für die Person {person.PN} liegen in {basisType} {year}{(quartal.HasValue ? $" Q{quartal.Value}" : string.Empty)} keine Personaldaten vor.");
					}
					return teilzeit;
				}))
				: new Func<Person, BasisType, short, int?, decimal>(GetCurrentTeilzeit);

			foreach (var personItGrouping in groups) {
				foreach (var basisGroup in personItGrouping.GroupBy(e => new { Basis = e["Basis"].To<string>(), Quartal = e["Quartal"].To<string>() })) {
					var basis = basisGroup.Key.Basis.GetBasis();
					// Accepts "Q3" or "3" as quarter 3; any other text makes int.Parse throw.
					int? quartal = string.IsNullOrEmpty(basisGroup.Key.Quartal) ? default(int?) : int.Parse(basisGroup.Key.Quartal.TrimStart('Q'));
					if (quartal != null) {
						if (quartal < 1 || quartal > 4) {
							throw new Exception("Das angegebene Quartal ist kein Wert zwischen einschließlich 1 und 4.");
						}
					}
					byte? quartal2 = quartal == null ? default(byte?) : (byte)quartal.Value;
					// Quarters are accepted only for Ist bases.
					if (quartal2 != null && basis.Item1 != BasisType.Ist) {
						throw new Exception("Es wurde ein Quartal für eine Basis angegeben, die nicht vom Typ Ist ist.");
					}
					var teilzeit = getTeilzeit(personItGrouping.Key, basis.Item1, basis.Item2, quartal2);
					foreach (var kostenstelleItGrouping in basisGroup.GroupBy(data => kostenstellen[data["KStNr"].To<string>()])) {
						// die Kapazitäten der einzelnen Kostenstellen sind in der Tabelle nicht fraktioniert, die Fraktion muss in der Kostenstellenkapazität und in den Kapazitätsverteilungen passen.
						var sum = new Fraction(kostenstelleItGrouping.Sum(v => v["Aufteilung"].To<decimal>()));
						// The capacity share is the summed allocation divided by part-time; shares
						// 0.3 + 0.2 = 0.5 at Teilzeit 0.5 give Anteil 1. A part-time of 0 yields 0
						// to avoid dividing by zero.
						var kostenstelleKapazität = new Kostenstellenkapazität {
							Person = personItGrouping.Key,
							KostenstelleId = kostenstelleItGrouping.Key,
							Anteil = teilzeit > 0m ? sum / (Fraction)teilzeit : (Fraction)0d, // Einbeziehen der Teilzeit des Quartals die im Personaldatenquartal steht
							BasisType = basis.Item1,
							BasisYear = basis.Item2,
							Quartal = quartal2
						};
						// The row with neither cost object nor project belongs to the cost center
						// itself, so its change data goes onto the capacity record.
						var baseVerteilung = kostenstelleItGrouping.SingleOrDefault(v => string.IsNullOrEmpty(v["KTrNr"].To<string>()) && string.IsNullOrEmpty(v["ProjektNr"].To<string>()));
						if (baseVerteilung != null) {
							SetChangeData(baseVerteilung, kostenstelleKapazität);
						}
						foreach (var data in kostenstelleItGrouping) {
							var notiz = data["Notiz"].To<string>();
							var newVerteilung = new Kapazitätsverteilung {
								Kommentar = !string.IsNullOrEmpty(notiz) ? notiz : null
							};
							SetValue(kostenträger, data["KTrNr"].To<string>(), "Kostenträger", (int v) => newVerteilung.KostenträgerId = v);
							SetValue(projekte, data["ProjektNr"].To<string>(), "Projekt", (int v) => newVerteilung.ProjektId = v);
							// Only rows with a cost object or project become children; the direct
							// row contributes only to the sum.
							if (newVerteilung.KostenträgerId != null || newVerteilung.ProjektId != null) {
								// Children are fractions of the cost center sum, so 0.3 out of 0.5
								// becomes 0.6. They are 0 when the sum or the capacity share is 0.
								newVerteilung.Anteil = sum == (Fraction)0d || kostenstelleKapazität.Anteil == (Fraction)0d ? (Fraction)0d : (Fraction)data["Aufteilung"].To<decimal>() / sum;
								SetChangeData(data, newVerteilung);
								kostenstelleKapazität.Add(newVerteilung);
							}
							if (progress != null) {
								progress.Report(++progCounter / count);
							}
						}
						// Records are handed to LazyAdd and completed by LazyFinish after all
						// groups.
						LazyAdd(kostenstelleKapazität, true);
					}
				}
			}
			if (progress != null) {
				progress.Report(1d);
			}
			LazyFinish(true);
		}

		public override void PostMigrate(IProgress<double> progress = null)
		{
		}

		/// <summary>
		/// A null key means no reference and leaves the target unset; a key absent from source
		/// throws DataException.
		/// </summary>
		private static void SetValue<T>(IDictionary<string, T> source, string key, string name, Action<T> setValue)
		{
			if (key == null)
				return;
			if (!source.TryGetValue(key, out T value)) {
				throw new DataException(name + " " + key + " wurde nicht gefunden.");
			}
			setValue(value);
		}

		/// <summary>
		/// Returns null when the quarterly personnel table is absent, which selects the fallback in
		/// MigrateTable. Otherwise maps PN to (basis type, year, quarter) to part-time, converted
		/// from float to decimal. Two rows with the same person, basis and quarter make
		/// ToDictionary throw.
		/// </summary>
		private IDictionary<string, Dictionary<(BasisType, short year, int? quartal), decimal>> GetTeilzeitQuartal()
		{
			if (!HasQuartalPersonaldaten)
				return null;
			return GetDatabaseRows($"SELECT PN, Teilzeit, Basis, Quartal FROM {quartalPersonaldatenTableName}")
				.Select(e => new {
					PN = e["PN"].To<string>(),
					Basis = e["Basis"].To<string>().GetBasis(),
					Quartal = string.IsNullOrWhiteSpace(e["Quartal"].To<string>()) ? default(int?) : int.Parse(e["Quartal"].To<string>().TrimStart('Q')),
					Teilzeit = e["Teilzeit"].To<float>()
				})
				.GroupBy(e => e.PN)
				.ToDictionary(e => e.Key, e => e.ToDictionary(f => (f.Basis.Item1, f.Basis.Item2, f.Quartal), f => (decimal)f.Teilzeit));
		}

		/// <summary>
		/// Checks INFORMATION_SCHEMA for a base table of this name on every access.
		/// </summary>
		private bool HasQuartals {
			get { return GetDatabaseRow("SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_NAME='" + quartalTableName + "'") != null; }
		}

		private bool HasQuartalPersonaldaten {
			get { return GetDatabaseRow("SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_NAME='" + quartalPersonaldatenTableName + "'") != null; }
		}
	}
}
