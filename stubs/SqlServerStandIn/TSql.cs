// Stands in for SQL Server (SqlClient) on SQLite: rewrites the T-SQL the migration sends into SQLite SQL and
// binds the T-SQL functions SQLite lacks (LIKE with [...] classes, ISNUMERIC) on each connection.
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
	internal static class TSql
	{
		private static readonly Regex call = new Regex(@"(?<![\w.])(ISNULL|LEN|LEFT|RIGHT|YEAR|CAST|DATEADD|DATEPART)\s*\(", RegexOptions.IgnoreCase);
		private static readonly Regex decimalCast = new Regex(@"^(.*)\sAS\s+(?:decimal|numeric)\s*\(\s*\d+\s*,\s*(\d+)\s*\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex decimalColumn = new Regex(@"\b(?:decimal|numeric)\s*\(\s*\d+\s*,\s*\d+\s*\)[\s)]*AS\s+\[?(\w+)", RegexOptions.IgnoreCase);

		public static string Format(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss.FFF", CultureInfo.InvariantCulture);

		public static string ToSqlite(string sql)
		{
			sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.TABLES\b", "(SELECT name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
			// DELETE s FROM t s WHERE … → DELETE FROM t AS s WHERE …
			sql = Regex.Replace(sql, @"\bDELETE\s+(\w+)\s+FROM\s+(\S+)\s+\1\b", "DELETE FROM $2 AS $1", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"\bSYSTEM_USER\b", "'" + Environment.UserName.Replace("'", "''") + "'", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"\bCURRENT_TIMESTAMP\b", "DATETIME('now', 'localtime')", RegexOptions.IgnoreCase);
			// SQL Server turns the text column into a number for "GFNr != 000000"; SQLite would turn the number into text.
			sql = Regex.Replace(sql, @"([\w.]+)\s*(=|!=|<>)\s*(0\d+)\b", "CAST($1 AS INTEGER) $2 $3");
			return Calls(sql);
		}

		/// <summary>Names of the result columns given as CAST(… AS decimal(p,s)) [)…] AS name.</summary>
		public static ISet<string> DecimalColumns(string sql) =>
			new HashSet<string>(decimalColumn.Matches(sql).Select(m => m.Groups[1].Value), StringComparer.OrdinalIgnoreCase);

		/// <summary>Rewrites the T-SQL function calls, arguments first, skipping commas and brackets in literals.</summary>
		private static string Calls(string sql)
		{
			var match = call.Match(sql);
			if (!match.Success)
			{
				return sql;
			}
			var args = new List<string>();
			int start = match.Index + match.Length, i = start, depth = 0;
			var quoted = false;
			for (; depth >= 0; i++)
			{
				var c = sql[i];
				if (c == '\'')
				{
					quoted = !quoted;
				}
				else if (!quoted && c == '(')
				{
					depth++;
				}
				else if (!quoted && c == ')')
				{
					depth--;
				}
				else if (!quoted && c == ',' && depth == 0)
				{
					args.Add(Calls(sql.Substring(start, i - start)));
					start = i + 1;
				}
			}
			args.Add(Calls(sql.Substring(start, i - 1 - start)));
			return sql.Substring(0, match.Index) + Call(match.Groups[1].Value.ToUpperInvariant(), args) + Calls(sql.Substring(i));
		}

		private static string Call(string name, IList<string> a)
		{
			switch (name)
			{
				case "ISNULL":
					return $"(IFNULL({a[0]}, {a[1]}) COLLATE NOCASE)";
				case "LEN":
					return $"LENGTH(RTRIM({a[0]}))";
				case "LEFT":
					return $"SUBSTR({a[0]}, 1, {a[1]})";
				case "RIGHT":
					return $"SUBSTR({a[0]}, -({a[1]}), {a[1]})";
				case "YEAR":
					return $"CAST(STRFTIME('%Y', {a[0]}) AS INTEGER)";
				case "DATEPART": // only ms is used
					return $"(CAST(STRFTIME('%f', {a[1]}) * 1000 AS INTEGER) % 1000)";
				case "DATEADD": // only ms is used
					return $"DATETIME({a[2]}, (({a[1]}) / 1000.0) || ' seconds')";
				default:
					var cast = decimalCast.Match(a[0]);
					return cast.Success ? $"ROUND({cast.Groups[1].Value}, {cast.Groups[2].Value})" : $"CAST({a[0]})";
			}
		}

		public static void BindFunctions(SQLiteConnection connection)
		{
			SQLiteInvokeDelegate like = (_, a) => a[0] is DBNull || a[1] is DBNull ? DBNull.Value : (object)(Like(a) ? 1 : 0);
			connection.BindFunction(new SQLiteFunctionAttribute("like", 2, FunctionType.Scalar), like, null);
			connection.BindFunction(new SQLiteFunctionAttribute("like", 3, FunctionType.Scalar), like, null);
			connection.BindFunction(new SQLiteFunctionAttribute("ISNUMERIC", 1, FunctionType.Scalar), (SQLiteInvokeDelegate)((_, a) =>
				a[0] is long || a[0] is double || a[0] is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var _) ? 1 : 0), null);
		}

		/// <summary>
		/// T-SQL LIKE, case-insensitive: % _ [abc] [a-z] [^a], and the escape character; SQLite calls like(pattern, value[, escape]).
		/// </summary>
		private static bool Like(object[] a)
		{
			string pattern = Convert.ToString(a[0], CultureInfo.InvariantCulture);
			var escape = a.Length > 2 ? Convert.ToString(a[2], CultureInfo.InvariantCulture)[0] : '\0';
			var regex = new StringBuilder("^");
			var inClass = false;
			for (var i = 0; i < pattern.Length; i++)
			{
				var c = pattern[i];
				if (c == escape && i + 1 < pattern.Length)
				{
					regex.Append(Literal(pattern[++i]));
				}
				else if (inClass)
				{
					inClass = c != ']';
					regex.Append(c == ']' || c == '-' || c == '^' && pattern[i - 1] == '[' ? c.ToString() : Literal(c));
				}
				else
				{
					inClass = c == '[';
					regex.Append(c == '[' ? "[" : c == '%' ? ".*" : c == '_' ? "." : Literal(c));
				}
			}
			return Regex.IsMatch(Convert.ToString(a[1], CultureInfo.InvariantCulture), regex.Append(@"\z").ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		private static string Literal(char c) => char.IsLetterOrDigit(c) ? c.ToString() : $"\\u{(int)c:X4}";
	}
}
