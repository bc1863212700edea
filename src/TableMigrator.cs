/*
 * Shared base for migrators that copy one table of a legacy SQL Server database into the Entity
 * Framework context. Rows are read over fresh connections built from DataMigrator's legacy
 * connection string. Each row becomes a case-insensitive dictionary with trimmed strings.
 * Subclasses turn rows into entities. LazyAdd buffers them per type and hands them to the context
 * in batches, and LazyFinish saves and detaches them. The same readers drive the consistency
 * checks, which build SQL for empty required fields, invalid types, missing references and parents
 * of Typ 'B', and yield CheckError objects lazily. Each query therefore runs only when its result
 * is enumerated. Person lookups go through static caches shared by all migrators.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Interfaces;
using Telrovik.DataModels.Permission;
using Telrovik.DataModels.Staff;
using Telrovik.Utils;

namespace Telrovik.DataMigrationLayer
{
    /// <summary>
    /// Each instance belongs to one DataMigrator, which supplies the context, FakePerson, the
    /// legacy connection string and the other migrators.
    /// </summary>
    internal abstract class TableMigrator
    {
        /// <summary>
        /// Matches text that contains no letter, no digit and none of the listed punctuation
        /// characters, so blank, whitespace-only or symbol-only values count as empty. The
        /// backslash is declared as escape so the hyphen inside the character set is literal.
        /// </summary>
        public const string IsEmptyTextComparison = "NOT LIKE '%[0-9a-zA-Z.,\\-_!?€/]%' ESCAPE '\\'";
        private readonly DataMigrator migrator;

        public TableMigrator(DataMigrator migrator)
        {
            this.migrator = migrator;
        }

        /// <summary>
        /// Read from the owning DataMigrator on every access.
        /// </summary>
        protected DbContext Context => migrator.Context;
        protected Person FakePerson => migrator.FakePerson;

        /// <summary>
        /// Per entity type, objects not yet added to the context; LazyAdd fills these lists and
        /// LazyFinish empties them.
        /// </summary>
        private readonly IDictionary<Type, System.Collections.IList> lazyObjects = new Dictionary<Type, System.Collections.IList>();
        /// <summary>
        /// Objects already added to a context set; after a save with detach, LazyFinish detaches
        /// them and clears the list.
        /// </summary>
        private readonly IList<object> newObjectsInSet = new List<object>();
        /// <summary>
        /// Count of batches handed to the context per type, used to save only on the first batch
        /// and every twentieth after it.
        /// </summary>
        private readonly IDictionary<Type, int> rounds = new Dictionary<Type, int>();
        /// <summary>
        /// Values cached by GetLazy, keyed by the calling member's name.
        /// </summary>
        private readonly IDictionary<string, object> lazyValues = new Dictionary<string, object>();

        /// <summary>
        /// Keys the error by the row's KeyField value, so the row must contain that column.
        /// </summary>
        protected CheckError GetError(IDictionary<string, object> data, string errorString)
        {
            return new CheckError(data[KeyField], errorString, null);
        }
        public string GetTableName()
        {
            return TableName;
        }

        /// <summary>
        /// Subclasses may key errors by other columns, but those columns must be among
        /// GetKeyFields, since check queries select only those plus the checked column.
        /// </summary>
        protected virtual object GetErrorKey(IDictionary<string, object> row)
        {
            return row[KeyField];
        }

        protected virtual string[] GetKeyFields()
        {
            return new[] { KeyField };
        }

        /// <summary>
        /// A type's buffer is handed over when it holds more than this many objects, so at 251
        /// objects by default.
        /// </summary>
        protected virtual int LazyCount => 250;

        /// <summary>
        /// Buffers obj under its static type T. When the buffer passes LazyCount it is added to the
        /// context set and emptied. On the first such batch and every twentieth after it (batches
        /// 1, 21, 41 and so on), LazyFinish also saves everything pending. Returns true only when
        /// it saved. Trace with LazyCount 250: object 251 makes batch 1 and triggers a save; object
        /// 502 makes batch 2 with no save.
        /// </summary>
        protected bool LazyAdd<T>(T obj, bool detach = true)
            where T : class
        {
            var wasSaved = false;
            if (!lazyObjects.ContainsKey(typeof(T)))
            {
                lazyObjects.Add(typeof(T), new List<T>());
            }
            lazyObjects[typeof(T)].Add(obj);
            if (lazyObjects[typeof(T)].Count > LazyCount)
            {
                // Cast is lazy over the list, so AddRange and the loop must both run before the
                // Clear that follows.
                var objs = lazyObjects[typeof(T)].Cast<T>();
                Context.Set<T>().AddRange(objs);
                foreach (var newObj in objs)
                {
                    newObjectsInSet.Add(newObj);
                }
                lazyObjects[typeof(T)].Clear();
                var round = rounds.ContainsKey(typeof(T)) ? rounds[typeof(T)] : 0;
                // The post-increment tests the old count, so round 0 saves and the stored value
                // becomes 1.
                if (round++ % 20 == 0)
                {
                    LazyFinish(detach);
                    wasSaved = true;
                }
                rounds[typeof(T)] = round;
            }
            return wasSaved;
        }

        /// <summary>
        /// Hands every non-empty buffer to the context and saves once. If detach is set, it
        /// detaches every object added since the last detach, including objects from earlier
        /// batches that were added but not saved. With detach false, objects stay tracked and
        /// newObjectsInSet keeps growing until a later call with detach true.
        /// </summary>
        protected void LazyFinish(bool detach = true)
        {
            foreach (var buffer in lazyObjects)
            {
                if (buffer.Value.Count <= 0)
                {
                    continue;
                }
                // Uses the non-generic Set(Type) because the entity type is known only as the
                // dictionary key.
                Context.Set(buffer.Key).AddRange(buffer.Value);
                foreach (var newObj in buffer.Value)
                {
                    newObjectsInSet.Add(newObj);
                }
                // Only the list is emptied, not the dictionary, so the enumeration of lazyObjects
                // can go on.
                lazyObjects[buffer.Key].Clear();
            }
            ContextSave();
            if (detach)
            {
                Detach(newObjectsInSet);
                newObjectsInSet.Clear();
            }
        }

        /// <summary>
        /// On validation failure, writes each failing entity followed by its indented property
        /// messages to the console, then rethrows the original exception. Other exceptions pass
        /// through untouched.
        /// </summary>
        protected void ContextSave()
        {
            try
            {
                Context.SaveChanges();
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException exception)
            {
                foreach (var message in exception.EntityValidationErrors.Select(e => $"{e.Entry.Entity}\n    " + string.Join("\n    ", e.ValidationErrors.Select(f => $"    {f.PropertyName}: {f.ErrorMessage}"))))
                {
                    Console.WriteLine(message);
                }
                throw;
            }
        }

        /// <summary>
        /// This is an iterator: the connection opens and the query runs only when enumeration
        /// starts, and again on each new enumeration. Connection, command and reader are disposed
        /// when enumeration ends or is abandoned. Each parameter is added with its explicit
        /// SqlDbType.
        /// </summary>
        protected IEnumerable<IDictionary<string, object>> GetDatabaseRows(string query,
            params (string ParameterName, SqlDbType, object Value)[] parameters)
        {
            using (var connection = LegacySqlConnection)
            using (var command = new SqlCommand(query, connection))
            {
                // The timeout is in seconds.
                command.CommandTimeout = 90;
                foreach (var (parameterName, sqlDbType, value) in parameters)
                {
                    var parameter = command.Parameters.Add(parameterName, sqlDbType);
                    parameter.Value = value;
                }
                using (var reader = command.ExecuteReader())
                {
                    // Column names are read once, so every row of the result has the same keys.
                    IList<string> columns = new List<string>();
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        columns.Add(reader.GetName(i));
                    }
                    while (reader.Read())
                    {
                        // Case-insensitive keys let callers write row["typ"] or row["Typ"]. A
                        // result with two columns of the same name throws on Add.
                        IDictionary<string, object> row = new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);
                        foreach (var field in columns)
                        {
                            // NULL values stay DBNull rather than null, which is why the reference
                            // checks test for DBNull.
                            row.Add(field, GetTrimmedColumn(reader[field]));
                        }
                        yield return row;
                    }
                }
            }
        }

        protected virtual IEnumerable<IDictionary<string, object>> Select(params string[] fields)
        {
            return InternalSelect(fields, null);
        }

        protected virtual IEnumerable<IDictionary<string, object>> SelectWhere(string whereClause, params string[] fields)
        {
            return InternalSelect(fields, whereClause);
        }

        /// <summary>
        /// Groups by exactly the selected fields, so each distinct combination of their values
        /// comes back once without any aggregate.
        /// </summary>
        protected IEnumerable<IDictionary<string, object>> SelectGroups(string whereClause, params string[] fields)
        {
            return InternalSelect(fields, whereClause, string.Join(", ", fields));
        }

        /// <summary>
        /// Adds KeyField to the selection because GetError reads row[KeyField]. For example, fields
        /// ["Typ"] with KeyField "Nr" select "Typ, Nr".
        /// </summary>
        protected IEnumerable<CheckError> GetErrors(Func<IDictionary<string, object>, string> message, string whereClause, params string[] fields)
        {
            if (!fields.Contains(KeyField))
            {
                fields = fields.Concat(new[] { KeyField }).ToArray();
            }

            return GetErrors((row) => GetError(row, message(row)), whereClause, fields);
        }

        /// <summary>
        /// Same as the untyped overload, but each error is typed with TSolution and carries the
        /// same solutionData object.
        /// </summary>
        protected IEnumerable<CheckError> GetErrors<TSolution>(Func<IDictionary<string, object>, string> message, object solutionData, string whereClause, params string[] fields) where TSolution : Solution
        {
            if (!fields.Contains(KeyField))
            {
                fields = fields.Concat(new[] { KeyField }).ToArray();
            }

            return GetErrors(
                (row) => new CheckError<TSolution>(row[KeyField], message(row), solutionData),
                whereClause,
                fields);
        }

        protected IEnumerable<CheckError> GetErrors<TSolution1, TSolution2>(Func<IDictionary<string, object>, string> message, object solutionData, string whereClause, params string[] fields) where TSolution1 : Solution where TSolution2 : Solution
        {
            if (!fields.Contains(KeyField))
            {
                fields = fields.Concat(new[] { KeyField }).ToArray();
            }

            return GetErrors(
                (row) => new CheckError<TSolution1, TSolution2>(row[KeyField], message(row), solutionData),
                whereClause,
                fields);
        }

        /// <summary>
        /// Every GetErrors overload ends here; rows come through the virtual SelectWhere, which
        /// subclasses may narrow.
        /// </summary>
        protected IEnumerable<CheckError> GetErrors(Func<IDictionary<string, object>, CheckError> error, string whereClause, params string[] fields)
        {
            return SelectWhere(whereClause, fields).Select(row => error(row));
        }

        /// <summary>
        /// Builds the query text directly from fields, the clauses and TableName. For example,
        /// SelectGroups("Typ IS NOT NULL", "Typ") becomes "SELECT Typ FROM &lt;table&gt; WHERE Typ
        /// IS NOT NULL GROUP BY Typ". A null or blank clause adds nothing, and no fields selects
        /// "*".
        /// </summary>
        private IEnumerable<IDictionary<string, object>> InternalSelect(string[] fields, string whereClause, string groupByClause = null)
        {
            if (fields.Length == 0)
            {
                fields = new[] { "*" };
            }
            var columns = string.Join(", ", fields);
            if (!string.IsNullOrWhiteSpace(whereClause))
            {
                whereClause = " WHERE " + whereClause;
            }
            if (!string.IsNullOrWhiteSpace(groupByClause))
            {
                groupByClause = " GROUP BY " + groupByClause;
            }
            return GetDatabaseRows($"SELECT {columns} FROM {TableName}{whereClause}{groupByClause}");
        }

        /// <summary>
        /// Returns only the first row, or null when there is none. Unlike GetDatabaseRows, its
        /// dictionary uses the default case-sensitive key comparison.
        /// </summary>
        protected IDictionary<string, object> GetDatabaseRow(string query, params object[] parameterValues)
        {
            using (var connection = LegacySqlConnection)
            using (var command = new SqlCommand(query, connection))
            {
                command.CommandTimeout = 90;
                if (parameterValues.Any())
                {
                    // The elements are added as parameter objects, so each must be a SqlParameter
                    // rather than a bare value.
                    command.Parameters.AddRange(parameterValues);
                }
                using (var reader = command.ExecuteReader())
                {
                    IList<string> columns = new List<string>();
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        columns.Add(reader.GetName(i));
                    }
                    if (reader.Read())
                    {
                        IDictionary<string, object> row = new Dictionary<string, object>();
                        foreach (var field in columns)
                        {
                            row.Add(field, GetTrimmedColumn(reader[field]));
                        }
                        return row;
                    }
                    return null;
                }
            }
        }

        private static object GetTrimmedColumn(object column)
        {
            // Only strings are trimmed; DBNull and other values come back unchanged.
            return column is string ? column?.ToString().Trim() : column;
        }

        /// <summary>
        /// Text with a comma is read as last name, then first name, and both parts are compared
        /// trimmed and case-insensitively with Nachname and Vorname in the person cache. The first
        /// match wins, and text after a second comma is ignored. Text without a comma is looked up
        /// as an Anwender value to get a PN. Any miss falls back to FakePerson.
        /// </summary>
        private Person GetModifiedByFromLegacyString(string änderungsUser)
        {
            InitializePersonCache();
            if (änderungsUser.Contains(","))
            {
                var parts = änderungsUser.Split(',');
                var name = parts[0].Trim();
                var firstName = parts[1].Trim();
                var person = personCache.Values.FirstOrDefault(e =>
                    e != null && name.Equals(e.Nachname?.Trim(), StringComparison.InvariantCultureIgnoreCase) && firstName.Equals(e.Vorname?.Trim(), StringComparison.InvariantCultureIgnoreCase));
                if (person != null)
                {
                    return person;
                }
            }
            else
            {
                var pn = GetPNByAnwender(änderungsUser);
                if (pn != null)
                {
                    var person = GetPersonByPN(pn);
                    if (person != null)
                    {
                        return person;
                    }
                }
            }
            return FakePerson;
        }

        /// <summary>
        /// Static, so it is loaded from tblHilfen once and shared by every migrator instance. Later
        /// changes to that table are not seen.
        /// </summary>
        private static IDictionary<string, string> anwenderToPN;

        private string GetPNByAnwender(string anwender)
        {
            if (anwenderToPN == null)
            {
                anwenderToPN = new Dictionary<string, string>();
                foreach (var row in GetDatabaseRows("SELECT Anwender, PN FROM tblHilfen"))
                {
                    // Add throws on a duplicate Anwender, and lookups are case-sensitive with the
                    // default comparer.
                    anwenderToPN.Add(row["Anwender"].ToString(), row["PN"].ToString());
                }
            }
            if (anwenderToPN.ContainsKey(anwender))
            {
                return anwenderToPN[anwender];
            }
            return null;
        }

        protected Person GetModifiedByFromLegacyString(object änderungsUserStringObject)
        {
            return GetModifiedByFromLegacyString(änderungsUserStringObject.ToString());
        }

        protected Person GetModifiedByFromLegacyString(IDictionary<string, object> data)
        {
            return GetModifiedByFromLegacyString(data["ÄnderungsUser"].ToString());
        }

        /// <summary>
        /// Static and built once from the context of whichever migrator asks first; every instance
        /// then receives those same Person objects.
        /// </summary>
        private static IDictionary<string, Person> personCache;

        protected Person GetPersonByPN(string pn)
        {
            InitializePersonCache();

            // A blank PN, or one that is not in the cache, gives null.
            return string.IsNullOrWhiteSpace(pn) || !personCache.TryGetValue(pn, out var person) ? null : person;
        }

        protected Person GetPersonByPN(object pnStringObject)
        {
            return GetPersonByPN(pnStringObject.ToString());
        }
        private void InitializePersonCache()
        {
            if (personCache != null)
            {
                return;
            }
            // ToDictionary throws when two persons share a PN or a PN is null.
            personCache = Context.Set<Person>().ToDictionary(p => p.PN);
        }

        private static void SetChangeDate(IDictionary<string, object> data, EntityBase entity)
        {
            // Single throws when no key matches; since GetDatabaseRows keys are case-insensitive,
            // no two keys can match.
            var key = data.Keys.Single(k => k.ToLower() == "änderungsdatum");
            // Parses the value's text with the current culture. DBNull gives an empty string,
            // which fails to parse and leaves both dates unchanged.
            if (DateTime.TryParse(data[key].ToString(), out var date))
            {
                entity.ModifiedAt = date;
                entity.CreatedAt = date;
            }
        }

        /// <summary>
        /// ModifiedBy comes from ÄnderungsUser, while CreatedBy is always FakePerson as found in
        /// the person cache.
        /// </summary>
        protected void SetChangeData(IDictionary<string, object> data, EntityBase entity)
        {
            SetChangeDate(data, entity);
            entity.ModifiedBy = GetModifiedByFromLegacyString(data);
            // Looking up by PN returns the cached instance, and gives null if FakePerson's PN is
            // not in the cache.
            entity.CreatedBy = GetPersonByPN(FakePerson.PN);
        }

        protected void SetDeletedFromModified(IDictionary<string, object> data, INotDeletable obj)
        {
            // Keys are lowercased into a new dictionary, so a row without an änderungsdatum column
            // throws KeyNotFoundException. DateTime.Now is passed to Cast as the default.
            obj.DeletedAt = Cast<DateTime>(data.ToDictionary(e => e.Key.ToLower(), e => e.Value)["änderungsdatum"], DateTime.Now);
            obj.DeletedBy = GetModifiedByFromLegacyString(data);
            if (obj.DeletedBy == null)
            {
                obj.DeletedBy = GetPersonByPN(FakePerson.PN);
            }
        }

        protected static T Cast<T>(object obj, object defaultValue = null)
        {
            return obj.To<T>(defaultValue);
        }

        /// <summary>
        /// Accepts only boxed float, double and int. Any other type, decimal and long included,
        /// throws ArgumentException. NaN, infinity or values outside decimal's range make the
        /// conversion throw OverflowException.
        /// </summary>
        protected static decimal GetDecimal(object obj)
        {
            if (obj is float f)
            {
                return (decimal)f;
            }

            if (obj is double d)
            {
                return (decimal)d;
            }

            if (obj is int i)
            {
                return i;
            }

            throw new ArgumentException("nameof(obj) has unknown number type");
        }

        /// <summary>
        /// Uppercased, so callers compare against capital letters.
        /// </summary>
        protected static string GetBusinessEntityType(IDictionary<string, object> data)
        {
            return data["Typ"].ToString().ToUpper();
        }

        public abstract void PostMigrate(IProgress<double> progress = null);

        public abstract void MigrateTable(IProgress<double> progress = null);

        public abstract IEnumerable<CheckError> GetErrors();

        /// <summary>
        /// Column naming each row. It keys errors, is the default of GetKeyFields, and is the
        /// target column when another migrator references this table.
        /// </summary>
        protected abstract string KeyField { get; }

        /// <summary>
        /// Inserted as-is into every FROM clause this class builds.
        /// </summary>
        protected abstract string TableName { get; }

        /// <summary>
        /// Each read opens a new connection; callers own it and dispose it with using.
        /// </summary>
        private SqlConnection LegacySqlConnection
        {
            get
            {
                var connection = new SqlConnection(migrator.LegacyConnectionString);
                connection.Open();
                return connection;
            }
        }

        /// <summary>
        /// Runs one query per column, in the order given, as the result is enumerated.
        /// </summary>
        protected IEnumerable<CheckError> CheckRequiredFields(params string[] columns)
        {
            foreach (var column in columns)
            {
                foreach (var e in CheckRequiredField(column))
                {
                    yield return e;
                }
            }
        }

        /// <summary>
        /// By default only the types 's' and 'b' are accepted.
        /// </summary>
        protected IEnumerable<CheckError> CheckTypes()
        {
            return CheckTypes(new[] { "s", "b" });
        }

        /// <summary>
        /// Trace: CheckTypes("S", "b") builds the condition "LOWER(Typ) NOT IN ('s', 'b')", with
        /// quotes inside a type doubled. A row with Typ "x" is reported. A NULL Typ makes NOT IN
        /// unknown, so such rows are not reported.
        /// </summary>
        protected IEnumerable<CheckError> CheckTypes(params string[] types)
        {
            return GetErrors((row) => $"Der Typ '{row["Typ"].ToString().ToUpper()}' ist ungültig.",
                $"LOWER(Typ) NOT IN ({string.Join(", ", types.Select(t => "'" + t.ToLower().Replace("'", "''") + "'"))})",
                "Typ");
        }

        /// <summary>
        /// ISNULL turns NULL into an empty string, so NULL counts as empty. GetKeyFields is
        /// selected so that GetErrorKey can read its columns.
        /// </summary>
        private IEnumerable<CheckError> CheckRequiredField(string column)
        {
            return SelectWhere($"ISNULL([{column}], '') {IsEmptyTextComparison}", GetKeyFields())
                .Select(row => new CheckError(GetErrorKey(row),
                    $"Das erforderliche Feld '{column}' ist leer.", null));
        }

        /// <summary>
        /// The target column defaults to the source column's name.
        /// </summary>
        protected virtual IEnumerable<CheckError> CheckReference(string displayName, string sourceColumn, string targetTable, string targetColumn = null)
        {
            return CheckReference(displayName, TableName, sourceColumn, targetTable, targetColumn ?? sourceColumn);
        }

        /// <summary>
        /// The target is T's table and key field, and the source column defaults to that key
        /// field's name. Null is not allowed, so a NULL source value is reported as an empty
        /// required field.
        /// </summary>
        protected IEnumerable<CheckError> CheckReference<T>(
            string displayName,
            string baseTable = null,
            string sourceColumn = null,
            string whereCondition = null)
            where T : TableMigrator
        {
            var migrator = GetMigrator<T>();
            return CheckReference(displayName, baseTable ?? TableName, sourceColumn ?? migrator.KeyField, migrator.TableName, migrator.KeyField, false, false, whereCondition);
        }

        /// <summary>
        /// Checks a reference within this table to its own KeyField, with the same condition
        /// limiting both the referencing and the referenced rows.
        /// </summary>
        protected IEnumerable<CheckError> CheckOptionalReferenceWhereSourceAndTarget(
            string whereCondition,
            string displayName,
            string sourceColumn)
        {
            return CheckReference(displayName, TableName, sourceColumn, TableName, KeyField, true, sourceWhereCondition: whereCondition, targetWhereCondition: whereCondition);
        }

        /// <summary>
        /// The target column has the same name as the source column.
        /// </summary>
        private IEnumerable<CheckError> CheckOptionalReference(string displayName, string sourceColumn, string targetTable, string targetWhereCondition = null)
        {
            return CheckReference(displayName, TableName, sourceColumn, targetTable, sourceColumn, true, targetWhereCondition: targetWhereCondition);
        }

        protected IEnumerable<CheckError> CheckOptionalReference<T>(string displayName, string sourceColumn = null, bool allowEmpty = false, string whereCondition = null)
            where T : TableMigrator
        {
            var migrator = GetMigrator<T>();
            return CheckOptionalReference(displayName, sourceColumn ?? migrator.KeyField, migrator.TableName, migrator.KeyField, allowEmpty, whereCondition);
        }

        /// <summary>
        /// Unlike the other checks, each error is keyed by the missing source value, not by the row
        /// key, and dataFunc builds its data from the row.
        /// </summary>
        protected IEnumerable<CheckError<TSolution>> CheckOptionalReference<T, TSolution>(string displayName, string sourceColumn, Func<IDictionary<string, object>, object> dataFunc)
            where T : TableMigrator where TSolution : Solution
        {
            var migrator = GetMigrator<T>();
            return GetReferenceCheckResult(TableName, sourceColumn, migrator.TableName, migrator.KeyField, true)
                .Select(d => new CheckError<TSolution>(d[sourceColumn], $"{displayName} \"{d[sourceColumn]}\" existiert nicht", dataFunc(d)));
        }

        private IEnumerable<CheckError> CheckOptionalReference(string displayName, string sourceColumn, string targetTable, string targetColumn, bool allowEmpty = false, string whereCondition = null)
        {
            return CheckReference( displayName, TableName, sourceColumn, targetTable, targetColumn, true, allowEmpty, whereCondition);
        }

        /// <summary>
        /// Every row from GetReferenceCheckResult is a failure. When allowNull is false, a NULL
        /// source value gets the required-field message. Any other value gets the "existiert nicht"
        /// message followed by additionalText.
        /// </summary>
        protected IEnumerable<CheckError> CheckReference(string displayName, string sourceTable, string sourceColumn,
            string targetTable, string targetColumn, bool allowNull = false, bool allowEmpty = false,
            string sourceWhereCondition = null, string targetWhereCondition = null, string additionalText = null)
        {
            var result = GetReferenceCheckResult(sourceTable, sourceColumn, targetTable, targetColumn, allowNull, allowEmpty, sourceWhereCondition, targetWhereCondition);
            foreach (var row in result)
            {
                if (!allowNull && row[sourceColumn] is DBNull)
                {
                    yield return new CheckError(GetErrorKey(row), $"Erforderliches Feld '{displayName}' ist leer", null);
                }
                else
                {
                    yield return new CheckError(GetErrorKey(row), $"{displayName} \"{row[sourceColumn]}\" existiert nicht{additionalText}", null);
                }
            }
        }

        /// <summary>
        /// Selects source rows whose sourceColumn value has no row in targetTable with an equal
        /// targetColumn value.
        /// </summary>
        private IEnumerable<IDictionary<string, object>> GetReferenceCheckResult(string sourceTable, string sourceColumn,
            string targetTable, string targetColumn, bool allowNull = false, bool allowEmpty = false, string sourceWhereCondition = null, string targetWhereCondition = null)
        {
            // Union drops duplicates, so a source column that is also a key field is selected only
            // once.
            var columns = string.Join(", ", GetKeyFields().Union(new[] { sourceColumn }));
            var notNullCheck = string.Empty;
            if (allowNull)
            {
                // Without this, NULL source values are returned, since ref.x = NULL never matches
                // and NOT EXISTS is then true.
                notNullCheck = $"{sourceColumn} IS NOT NULL AND ";
            }
            var emptyCheck = string.Empty;
            if (allowEmpty)
            {
                // Excludes empty strings, so an empty value is not reported as a missing
                // reference.
                emptyCheck = $"{sourceColumn} != '' AND ";
            }

            var sourceWhere = string.Empty;

            if (!string.IsNullOrEmpty(sourceWhereCondition))
            {
                // Plain text replacement of the source table's name by the alias, so a condition
                // written as <table>.Typ becomes source.Typ.
                sourceWhere = $"({sourceWhereCondition.Replace(sourceTable,"source")}) AND ";
            }
            var targetWhere = string.Empty;
            if (!string.IsNullOrEmpty(targetWhereCondition))
            {
                // Left unchanged; unqualified columns in it resolve against ref inside the
                // subquery first.
                targetWhere = $"({targetWhereCondition}) AND ";
            }

            // Trace with key Nr, source A.Kst, target B.Nr and allowNull: "SELECT Nr, Kst FROM A
            // source WHERE  Kst IS NOT NULL AND  NOT EXISTS (SELECT ref.Nr FROM B ref WHERE
            // ref.Nr=source.Kst)". The extra spaces are left by empty parts.
            var query = $"SELECT {columns} FROM {sourceTable} source WHERE {sourceWhere} {notNullCheck} {emptyCheck} NOT EXISTS (SELECT ref.{targetColumn} FROM {targetTable} ref WHERE {targetWhere} ref.{targetColumn}=source.{sourceColumn})";
            return GetDatabaseRows(query);
        }

        /// <summary>
        /// Reports rows that reference the allNumber object, followed by rows whose reference does
        /// not resolve.
        /// </summary>
        private IEnumerable<CheckError> CheckBaseReference(string displayName, string allNumber, string sourceColumn,
            string targetTable, string targetColumn = null)
        {
            return GetAllReference(allNumber, sourceColumn)
                .Concat(CheckReference(displayName, sourceColumn, targetTable,
                    targetColumn));
        }

        protected IEnumerable<CheckError> CheckBaseReference<T>(
            string displayName,
            string allNumber,
            string sourceColumn = null)
            where T : TableMigrator
        {
            var migrator = GetMigrator<T>();
            return CheckBaseReference(displayName, allNumber, sourceColumn ?? migrator.KeyField, migrator.TableName,
                migrator.KeyField);
        }

        protected IEnumerable<CheckError> CheckBaseReferenceWhere<T>(
            string targetWhereCondition,
            string displayName,
            string allNumber,
            string sourceColumn = null,
            string sourceWhereCondition = null,
            string additionalText = null)
            where T : TableMigrator
        {
            var migrator = GetMigrator<T>();
            // Same as CheckBaseReference, but with conditions on both sides and additionalText
            // appended to each missing-reference message.
            return GetAllReference(allNumber, sourceColumn ?? migrator.KeyField).Concat(CheckReference(displayName,TableName, sourceColumn ?? migrator.KeyField,
                    migrator.TableName, migrator.KeyField, false, false, sourceWhereCondition, targetWhereCondition,
                    additionalText));
        }

        private IEnumerable<CheckError> CheckOptionalBaseReference(string displayName, string allNumber,
            string sourceColumn, string targetTable, string targetColumn = null, bool allowEmpty = false)
        {
            return GetAllReference(allNumber, sourceColumn)
                .Concat(CheckOptionalReference(displayName, sourceColumn, targetTable,
                    targetColumn, allowEmpty));
        }

        protected IEnumerable<CheckError> CheckOptionalBaseReference<T>(
            string displayName,
            string allNumber,
            string sourceColumn = null,
            bool allowEmpty = false)
            where T : TableMigrator
        {
            var migrator = GetMigrator<T>();
            return CheckOptionalBaseReference(displayName, allNumber, sourceColumn ?? migrator.KeyField,
                migrator.TableName, migrator.KeyField, allowEmpty);
        }

        private IEnumerable<CheckError> CheckOptionalBaseReferenceWhere(string targetWhereCondition ,string displayName, string allNumber,
            string sourceColumn, string targetTable)
        {
            return GetAllReference(allNumber, sourceColumn)
                .Concat(CheckOptionalReference(displayName, sourceColumn, targetTable, targetWhereCondition));
        }

        protected IEnumerable<CheckError> CheckOptionalBaseReferenceWhere<T>(
            string targetWhereCondition,
            string displayName,
            string allNumber,
            string sourceColumn = null)
            where T : TableMigrator
        {
            var migrator = GetMigrator<T>();
            return CheckOptionalBaseReferenceWhere(targetWhereCondition, displayName, allNumber, sourceColumn ?? migrator.KeyField, migrator.TableName);
        }

        /// <summary>
        /// Reports every row whose sourceColumn equals allNumber, keyed by KeyField. Quotes are
        /// doubled, and a null allNumber compares against an empty string.
        /// </summary>
        private IEnumerable<CheckError> GetAllReference(string allNumber, string sourceColumn)
        {
            return GetErrors((_) => $"Ein Alle-Objekt darf nicht unter '{sourceColumn}' angegeben werden.",
                $"{sourceColumn} = '{allNumber?.Replace("'", "''")}'");
        }

        /// <summary>
        /// Throws when the DataMigrator has no active migrator of type T.
        /// </summary>
        private TableMigrator GetMigrator<T>() where T : TableMigrator
        {
            return migrator.GetMigrator<T>() ?? throw new ArgumentException($"Es wurde kein aktiver Migrator für den Typ {typeof(T).Name} gefunden");
        }

        protected string GetMigratorTable<T>() where T : TableMigrator
        {
            var migrator = this.migrator.GetMigrator<T>();
            return migrator.TableName;
        }

        /// <summary>
        /// Maps Nummer to Id; duplicate numbers make ToDictionary throw.
        /// </summary>
        protected IDictionary<string, int> GetBaseObjects<T>() where T : BusinessBaseObject
        {
            return Context.Set<T>().Select(k => new { k.Id, k.Nummer }).ToDictionary(k => k.Nummer, k => k.Id);
        }

        /// <summary>
        /// Reports rows whose nearest parent by number prefix has Typ 'B', using KeyField as the
        /// number column by default.
        /// </summary>
        protected IEnumerable<CheckError> CheckParentsByNumber(string numberColumn = null)
        {
            if (numberColumn == null)
            {
                numberColumn = KeyField;
            }

            // Joins b1 to b5 match the prefixes 1 to 5 characters shorter, and MAX with 0 keeps
            // LEFT's length from going negative. The nested ISNULL prefers the nearest prefix.
            // Trace for number 10203: b1 looks for 1020 and b2 for 102. If only 102 exists, it
            // becomes the parent, and the row is reported only if 102 has Typ 'B'.
            var query = $@"SELECT
                                a.{numberColumn},
                                ISNULL(b1.{numberColumn}, ISNULL(b2.{numberColumn}, ISNULL(b3.{numberColumn}, ISNULL(b4.{numberColumn}, b5.{numberColumn})))) AS Parent,
                                ISNULL(b1.Typ, ISNULL(b2.Typ, ISNULL(b3.Typ, ISNULL(b4.Typ, b5.Typ)))) AS ParentType
                            FROM {TableName} a
                            LEFT JOIN {TableName} b1 ON b1.{numberColumn} = LEFT(a.{numberColumn}, (SELECT MAX(VALUE) FROM(SELECT LEN(a.{numberColumn}) - 1 AS VALUE UNION SELECT 0 AS VALUE) AS T1))
                            LEFT JOIN {TableName} b2 ON b2.{numberColumn} = LEFT(a.{numberColumn}, (SELECT MAX(VALUE) FROM(SELECT LEN(a.{numberColumn}) - 2 AS VALUE UNION SELECT 0 AS VALUE) AS T1))
                            LEFT JOIN {TableName} b3 ON b3.{numberColumn} = LEFT(a.{numberColumn}, (SELECT MAX(VALUE) FROM(SELECT LEN(a.{numberColumn}) - 3 AS VALUE UNION SELECT 0 AS VALUE) AS T1))
                            LEFT JOIN {TableName} b4 ON b4.{numberColumn} = LEFT(a.{numberColumn}, (SELECT MAX(VALUE) FROM(SELECT LEN(a.{numberColumn}) - 4 AS VALUE UNION SELECT 0 AS VALUE) AS T1))
                            LEFT JOIN {TableName} b5 ON b5.{numberColumn} = LEFT(a.{numberColumn}, (SELECT MAX(VALUE) FROM(SELECT LEN(a.{numberColumn}) - 5 AS VALUE UNION SELECT 0 AS VALUE) AS T1))
                            WHERE(ISNULL(b1.Typ, ISNULL(b2.Typ, ISNULL(b3.Typ, ISNULL(b4.Typ, b5.Typ)))) = 'B')";
            return GetDatabaseRows(query)
                        .Select(r => new CheckError(r[numberColumn], $"Das übergeordnete Objekt '{r["Parent"]}' ist vom Typ bebuchbar.", null));
        }

        /// <summary>
        /// Gives every object the level whose number is the longest prefix one to five characters
        /// shorter, as CheckParentsByNumber finds it, as its parent; then parentOverride may
        /// replace it, null keeping it.
        /// </summary>
        protected void SetParentsByNumber<TBase, TLevel>(Func<TBase, int?> parentOverride)
            where TBase : BusinessBaseObject
            where TLevel : TBase
        {
            // Loads the whole set into memory; a single save at the end writes every change.
            var all = Context.Set<TBase>().ToArray();
            // Only TLevel objects can become parents; a duplicate Nummer among them makes
            // ToDictionary throw.
            var levels = all.OfType<TLevel>().ToDictionary(l => l.Nummer, l => l.Id);
            foreach (var item in all)
            {
                // Writes ParentId by name through the change tracker, so no ParentId member of
                // TBase is needed.
                var parentId = Context.Entry(item).Property<int?>("ParentId");
                // Trace: Nummer 1234 with a level 12 tries 123, then 12, and takes 12's Id. The
                // condition i < Length keeps prefixes non-empty. With no matching level the result
                // is null, which clears any earlier parent.
                parentId.CurrentValue = Enumerable.Range(1, 5).Where(i => i < item.Nummer.Length)
                    .Select(i => item.Nummer.Substring(0, item.Nummer.Length - i))
                    .Where(levels.ContainsKey).Select(n => (int?)levels[n]).FirstOrDefault();
                parentId.CurrentValue = parentOverride(item) ?? parentId.CurrentValue;
            }
            ContextSave();
        }

        protected void Detach(object obj)
        {
            var objContext = ((IObjectContextAdapter)Context).ObjectContext;
            // An untracked object leaves the state entry null, so only tracked objects are
            // detached.
            objContext.ObjectStateManager.TryGetObjectStateEntry(obj, out var ose);
            if (ose != null)
            {
                objContext.Detach(obj);
            }
        }

        protected void Detach(IEnumerable<object> objects)
        {
            foreach (var obj in objects)
            {
                Detach(obj);
            }
        }

        /// <summary>
        /// Runs action once per calling member per instance and returns the stored result
        /// afterwards, null included. A stored value of another type under the same name makes the
        /// cast throw.
        /// </summary>
        protected TProp GetLazy<TProp>(Func<TProp> action, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (!lazyValues.ContainsKey(propertyName))
            {
                lazyValues[propertyName] = action();
            }
            return (TProp)lazyValues[propertyName];
        }

        protected static string ConvertIfNotRichText(string input)
        {
            // Null, empty or already rich text is returned unchanged; anything else is converted.
            return string.IsNullOrEmpty(input) || input.IsRichText() ? input : input.ToRichText();
        }

        protected static void CreateACL(IAccessListControlled obj)
        {
            // An existing list is kept; a new one starts with empty person and group lists.
            if (obj.AccessControlList == null)
            {
                obj.AccessControlList = new AccessControlList
                {
                    Persons = new List<AccessListPerson>(),
                    Groups = new List<AccessListGroup>()
                };
            }
        }
    }
}
