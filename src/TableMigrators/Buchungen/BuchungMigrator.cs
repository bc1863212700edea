/*
 * Migrates a booking table into Buchung entities of type T, with subclasses choosing the row
 * filter and building each entity. GetErrors chains SQL checks, each limited by the subclass
 * filter, that report bad references, ranges, periods, project terms and amounts. MigrateTable
 * resolves Kostenart, Kostenstelle, Kostenträger and Projekt numbers to Ids, aligns the
 * Artikelplanung flag of used Kostenarten, adds bookings that reverse nothing, then adds reversing
 * bookings level by level. A map from row key to entity carries the link to the reversed booking
 * between passes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling.Finanzcontrolling;
using Telrovik.DataMigrationLayer.Extensions;
using Telrovik.DataMigrationLayer.Solutions;

namespace Telrovik.DataMigrationLayer.TableMigrators.Buchungen
{

    /// <summary>
    /// Transform resolves numbers against Kostenarten, Kostenstellen, Kostenträger and Projekte
    /// already in the context, so those four tables have to be migrated before this one.
    /// </summary>
    [RequiresMigrator(typeof(KostenartMigrator), typeof(KostenstelleMigrator), typeof(KostenträgerMigrator), typeof(ProjektMigrator))]
    abstract class BuchungMigrator<T> : TableMigrator
        where T : Buchung, new()
    {
        /// <summary>
        /// Cache from Planstand date to entity, filled on the first read of Planstände and then
        /// kept.
        /// </summary>
        private IDictionary<DateTime, Planstand> planstände;

        public BuchungMigrator(DataMigrator migrator) : base(migrator)
        {
        }

        #region Properties

        /// <summary>
        /// SQL condition selecting this migrator's rows; it may be empty or whitespace, in which
        /// case WhereConditionPrefix adds nothing.
        /// </summary>
        protected abstract string WhereCondition { get; }
        /// <summary>
        /// Value that PrepareKostenartArtikelplanung writes into the Artikelplanung flag of the
        /// Kostenarten these rows use.
        /// </summary>
        virtual protected bool RequiresArtikelplanung => false;

        /// <summary>
        /// Lets callers append further conditions: "X = 1" becomes "X = 1 AND ", and an empty
        /// condition becomes an empty string.
        /// </summary>
        private string WhereConditionPrefix => string.IsNullOrWhiteSpace(WhereCondition) ? string.Empty : WhereCondition + " AND ";
        #endregion

        /// <summary>
        /// Builds the entity for one row from the raw columns, the Text split into first line and
        /// remaining lines, and the resolved Ids; Kostenträger and Projekt are null for an empty or
        /// missing number.
        /// </summary>
        protected abstract T GetNewObject(IDictionary<string, object> data, (string Text, string Beschreibung) desc, int kartId, int kstId, int? ktrId, int? projId);

        #region Errors

        public override IEnumerable<CheckError> GetErrors() => GetUnbebuchbare()
                                                               .Concat(CheckRequiredField<EmptyBuchungstext>("Text"))
                                                               .Concat(CheckBaseReference<KostenartMigrator>("Kostenart", KostenartMigrator.BaseNumber, "KArtNr"))
                                                               .Concat(CheckBaseReference<KostenstelleMigrator>("Kostenstelle", KostenstelleMigrator.BaseNumber, "KStNr"))
                                                               .Concat(CheckOptionalBaseReference<KostenträgerMigrator>("Kostenträger", KostenträgerMigrator.BaseNumber, allowEmpty: true))
                                                               .Concat(CheckOptionalBaseReference<ProjektMigrator>("Projekt", ProjektMigrator.BaseNumber, allowEmpty: true))
                                                               .Concat(CheckNBFinanzRange())
                                                               .Concat(GetInvalidPeriode())
                                                               .Concat(GetOutsideProjectTerm())
                                                               .Concat(GetWithoutProjectTerm())
                                                               .Concat(GetEmptyString("ProjektNr"))
                                                               .Concat(GetEmptyString("KTrNr"))
                                                               .Concat(CheckPrecision());

        /// <summary>
        /// Flags rows whose ProjektNr or KTrNr holds an empty string rather than NULL, offering
        /// EmptyNumberToNull as solution; any other column name yields no errors even when rows
        /// match.
        /// </summary>
        private IEnumerable<CheckError> GetEmptyString(string column)
        {
            var result = SelectWhere($"{WhereConditionPrefix}{column} = ''");
            foreach (var row in result)
            {
                if (column == "ProjektNr")
                {
                    yield return new CheckError<EmptyNumberToNull>(row[KeyField], "Die Projektnummer darf nicht leer sein.", new EmptyNumberToNull.Data(this, "ProjektNr"));
                }
                else if (column == "KTrNr")
                {
                    yield return new CheckError<EmptyNumberToNull>(row[KeyField], "Die Kostenträgernummer darf nicht leer sein.", new EmptyNumberToNull.Data(this, "KTrNr"));
                }
            }
        }

        /// <summary>
        /// ISNULL turns NULL into '' and NOT LIKE matches when no character is a letter, digit or
        /// one of the listed marks, so a Text of only spaces or line breaks counts as empty.
        /// </summary>
        private IEnumerable<CheckError<TSolution>> CheckRequiredField<TSolution>(string column) where TSolution : Solution => SelectWhere($"{WhereConditionPrefix} ISNULL([{column}], '') NOT LIKE '%[0-9a-zA-Z.,\\-_!?€/]%' ESCAPE '\\'", GetKeyFields()).Select(i => new CheckError<TSolution>(GetErrorKey(i), $"Das erforderliche Feld '{column}' ist leer.", this));

        /// <summary>
        /// Finds StornoVon values referenced by more than one row and returns one error per value,
        /// keyed by the reversed booking's id, with RemoveStornoVon as solution.
        /// </summary>
        protected IEnumerable<CheckError> GetDuplicateStorno() => GetDatabaseRows($"SELECT StornoVon FROM {TableName} WHERE {WhereConditionPrefix} StornoVon IS NOT NULL GROUP BY StornoVon HAVING COUNT(*) > 1").GroupBy(e => e["StornoVon"].To<int>()).Select(g => new CheckError<RemoveStornoVon>(g.Key, "Die Buchung wird durch mehrere Buchungen storniert.", new RemoveStornoVon.Data(TableName, WhereConditionPrefix)));

        /// <summary>
        /// WJ must lie within DateTime's year range of 1 to 9999 and Periode within 1 to 12; the
        /// message pads both, so Periode 3 of WJ 20 reads "03/0020".
        /// </summary>
        protected IEnumerable<CheckError> GetInvalidPeriode() => SelectWhere($"{WhereConditionPrefix} (Periode NOT BETWEEN 1 AND 12 OR WJ NOT BETWEEN {DateTime.MinValue.Year} AND {DateTime.MaxValue.Year})", KeyField, "Periode", "WJ").Select(i => GetError(i, $"Periode {i["Periode"].ToString().PadLeft(2, '0')}/{i["WJ"].ToString().PadLeft(4, '0')} ist ungültig"));

        /// <summary>
        /// Only projects not marked Langzeitprojekt are checked, NULL counting as unmarked. Rows
        /// with a NULL start or end never satisfy the year comparison; GetWithoutProjectTerm
        /// reports those instead.
        /// </summary>
        protected IEnumerable<CheckError> GetOutsideProjectTerm() => GetDatabaseRows($"SELECT {KeyField}, {TableName}.ProjektNr, WJ FROM {TableName} JOIN tblProjekte ON {TableName}.ProjektNr = tblProjekte.ProjektNr WHERE {WhereConditionPrefix} ISNULL(Langzeitprojekt, 0) = 0 AND (WJ < YEAR(ProjektBeginn) OR WJ > YEAR(ProjektEnde))").Select(i => GetError(i, $"Buchungsjahr {i["WJ"]} ist außerhalb des Projektzeitraums von Projekt {i["ProjektNr"]}"));

        protected IEnumerable<CheckError> GetWithoutProjectTerm() => GetDatabaseRows($"SELECT {KeyField}, {TableName}.ProjektNr, WJ FROM {TableName} JOIN tblProjekte ON {TableName}.ProjektNr = tblProjekte.ProjektNr WHERE {WhereConditionPrefix} ISNULL(Langzeitprojekt, 0) = 0 AND (ProjektBeginn IS NULL OR ProjektEnde IS NULL)").Select(i => GetError(i, $"Für das Projekt {i["ProjektNr"]} ist kein Projektzeitraum definiert, obwohl es sich nicht um ein Dauerprojekt handelt. Buchungen auf dieses Projekt können nicht darauf geprüft werden, ob sie sich innerhalb des Projektzeitraums befinden."));

        /// <summary>
        /// Priorität must lie in 1 to 3; subclasses can replace this check.
        /// </summary>
        protected virtual IEnumerable<CheckError> GetInvalidPriority() => GetErrors(i => $"Priorität {i["Priorität"]} ist ungültig", $"{WhereConditionPrefix} Priorität NOT BETWEEN 1 AND 3", KeyField, "Priorität");

        /// <summary>
        /// NULL NBFinanz passes; only values below 0 or above 2 are flagged.
        /// </summary>
        protected IEnumerable<CheckError> CheckNBFinanzRange() => GetErrors(i => $"Der Wert {i["NBFinanz"]} befindet sich außerhalb der gültigen Wertbereichs von 0-2.", $"{WhereConditionPrefix}NBFinanz IS NOT NULL AND (NBFinanz < 0 OR NBFinanz > 2)", "NBFinanz");

        /// <summary>
        /// Compares Betrag with its value rounded to two places, so 1.005 is flagged while 1.5 is
        /// not.
        /// </summary>
        protected IEnumerable<CheckError> CheckPrecision() => GetErrors<BuchungPrecision>(_ => "Der Betrag besitzt mehr als zwei Nachkommastellen.", this, $"{WhereConditionPrefix}Betrag != ROUND(Betrag, 2)");

        #endregion

        #region Migrate

        public override void MigrateTable(IProgress<double> progress = null)
        {
            var objects = new Dictionary<int, T>();
            var kostenarten = Context.Set<Kostenart>().ToDictionary(k => k.Nummer, k => k.Id);
            var kostenstellen = Context.Set<Kostenstelle>().ToDictionary(k => k.Nummer, k => k.Id);
            var kostenträger = Context.Set<Kostenträger>().ToDictionary(k => k.Nummer, k => k.Id);
            var projekte = Context.Set<Projekt>().ToDictionary(k => k.Nummer, k => k.Id);
            PrepareKostenartArtikelplanung(kostenarten);
            var processed = 0;
            // Counts all rows in scope, reversing ones included, so progress reaches 1 only after
            // the last storno level.
            var max = Convert.ToDouble(SelectWhere(WhereCondition, "COUNT(*) AS count").Single()["count"]);
            Func<IDictionary<string, object>, T> Transform = data =>
            {
                var description = GetSplitText(data["Text"]?.ToString());
                // A number missing from its dictionary throws KeyNotFoundException, and a NULL
                // KArtNr or KStNr throws ArgumentNullException in the lookup.
                int kostenart = kostenarten[(string)data["KArtNr"]];
                int kostenstelle = kostenstellen[(string)data["KStNr"]];
                string kostenträgerNr = Cast<string>(data["KTrNr"]);
                // Null or empty numbers become null Ids; a non-empty number must exist in the
                // dictionary.
                int? kostenträgerId = string.IsNullOrEmpty(kostenträgerNr) ? null : (int?)kostenträger[kostenträgerNr];
                string projektNr = Cast<string>(data["ProjektNr"]);
                int? projekt = string.IsNullOrEmpty(projektNr) ? null : (int?)projekte[projektNr];

                return GetNewObject(data, description, kostenart, kostenstelle, kostenträgerId, projekt);
            };
            using (Context.AsUntracked())
            {
                // First pass: bookings that reverse nothing, so that reversing bookings can later
                // find their targets in objects.
                foreach (var data in SelectWhere(WhereConditionPrefix + "StornoVon IS NULL"))
                {
                    T obj = Transform(data);
                    objects.Add((int)data[KeyField], obj);

                    LazyAdd(obj, true);

                    progress?.Report(++processed / max);
                }

                LazyFinish(true);
            }
            // Level d selects rows whose StornoVon chain is d + 1 links long before reaching a
            // booking that reverses nothing. With B reversing A and C reversing B, depth 0 adds B,
            // depth 1 adds C, and depth 2 finds nothing and ends the loop.
            var anyMore = true;
            var depth = 0;
            do
            {
                // At depth 0 there is no join and the chain condition falls back to 1 = 1, leaving
                // only the NOT EXISTS test: the booking that _0 reverses must itself reverse
                // nothing.
                var join = string.Join(" ", Enumerable.Range(1, depth).Select(i => $"JOIN {TableName} _{i} ON _{i - 1}.StornoVon = _{i}.{KeyField}"));
                var chainCondition = string.Join(" AND ", Enumerable.Range(1, depth).Select(i => $"_{i}.StornoVon IS NOT NULL"));
                if (string.IsNullOrWhiteSpace(chainCondition)) chainCondition = "1 = 1";
                var sql = $"SELECT _0.* FROM (SELECT * FROM {TableName} WHERE {WhereConditionPrefix} StornoVon IS NOT NULL) _0 {join} WHERE {chainCondition} AND NOT EXISTS (SELECT * FROM {TableName} ref WHERE ref.{KeyField} = _{depth}.StornoVon AND ref.StornoVon IS NOT NULL)";
                var data = GetDatabaseRows(sql);
                anyMore = data.Any();
                using (Context.AsUntracked())
                {
                    foreach (var row in data)
                    {
                        var obj = Transform(row);
                        // The reversed booking was added in the first pass or the previous level,
                        // so its entity is already in objects and its Id becomes StorniertId.
                        var originalId = Cast<int?>(row["StornoVon"]).Value;
                        var original = objects[originalId];
                        obj.StorniertId = original.Id;

                        LazyAdd(obj, true);
                        objects.Add((int)row[KeyField], obj);

                        progress?.Report(++processed / max);
                    }
                    LazyFinish(true);
                }
                ++depth;
            } while (anyMore);

            objects.Clear();
        }

        /// <summary>
        /// Collects the Ids of Kostenarten used by rows in scope and sets their Artikelplanung flag
        /// to RequiresArtikelplanung, skipping those already matching and those in Bilanzgruppe
        /// Verhaeltnis. A KArtNr missing from kostenarten throws here.
        /// </summary>
        protected void PrepareKostenartArtikelplanung(Dictionary<string, int> kostenarten)
        {
            var kostenartIds = SelectGroups(WhereCondition, "KArtNr").Select(r => kostenarten[r["KArtNr"].To<string>()]).ToArray();
            var requiredFlag = RequiresArtikelplanung;
            foreach (var kostenart in Context.Set<Kostenart>().Where(k => k.Bilanzposition.Gruppe != Telrovik.DataModels.Controlling.Bilanz.BilanzpositionBase.Bilanzgruppe.Verhaeltnis && k.Artikelplanung != requiredFlag && kostenartIds.Contains(k.Id)).ToArray())
            {
                kostenart.SetArtikelplanung(requiredFlag);
            }

            ContextSave();
        }

        public override void PostMigrate(IProgress<double> progress = null)
        {
        }

        /// <summary>
        /// Splits at the first line break: "a\r\nb" splits into "a", "" and "b", giving header "a"
        /// and a footer of NewLine followed by "b". Single-line text gives a null footer, and null
        /// or empty input gives (null, null).
        /// </summary>
        protected static (string, string) GetSplitText(string input)
        {
            if (string.IsNullOrEmpty(input)) return (null, null);
            var lines = input.Split('\r', '\n');
            if (lines.Length > 0)
            {
                var buffer = new List<string>(lines);
                var header = buffer[0];
                buffer.RemoveAt(0);
                string footer = null;
                if (buffer.Count > 0)
                {
                    footer = string.Join(Environment.NewLine, buffer);
                }

                return (header, footer);
            }

            return (null, null);
        }
        #endregion
        #region Helper

        protected IDictionary<DateTime, Planstand> Planstände => planstände ?? (planstände = GetPlanstände());
        /// <summary>
        /// ToDictionary throws when two Planstände share the same Datum.
        /// </summary>
        private IDictionary<DateTime, Planstand> GetPlanstände() => Context.Set<Planstand>().ToDictionary(e => e.Datum);

        /// <summary>
        /// Returns null when Belegdatum is NULL; otherwise the date must match a Planstand date
        /// exactly or the lookup throws KeyNotFoundException.
        /// </summary>
        protected Planstand GetPlanstand(IDictionary<string, object> data)
        {
            Planstand planstand = null;
            var belegdatum = Cast<DateTime?>(data["Belegdatum"]);
            if (belegdatum != null) planstand = Planstände[belegdatum.Value];
            return planstand;
        }

        protected IEnumerable<CheckError> GetUnbebuchbare() => GetUnbebuchbare("Kostenart", KostenartMigrator.Table, "KArtNr").Concat(GetUnbebuchbare("Kostenstelle", KostenstelleMigrator.Table, "KStNr")).Concat(GetUnbebuchbare("Kostenträger", KostenträgerMigrator.Table, "KTrNr")).Concat(GetUnbebuchbare("Projekt", ProjektMigrator.Table, "ProjektNr"));
        /// <summary>
        /// Flags rows whose referenced number belongs to a row whose Typ differs from 'B'; a NULL
        /// Typ fails the comparison in SQL and is not flagged.
        /// </summary>
        protected IEnumerable<CheckError> GetUnbebuchbare(string name, string tableName, string columnName) => SelectWhere($@"{(WhereConditionPrefix)} EXISTS (SELECT {columnName} FROM {tableName} WHERE {tableName}.{columnName} = {TableName}.{columnName} AND Typ != 'B')", KeyField, columnName).Select(e => GetError(e, $"{name} '{e[columnName]}' ist nicht bebuchbar"));

        #endregion
    }
}
