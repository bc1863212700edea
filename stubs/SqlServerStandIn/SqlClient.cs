// Stands in for SQL Server (SqlClient) on SQLite: the SqlClient members the migration calls, handed on to
// System.Data.SQLite, with values typed as SQL Server types them.
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
	public sealed class SqlConnection : IDisposable
	{
		internal readonly SQLiteConnection Inner;

		public SqlConnection(string connectionString)
		{
			Inner = new SQLiteConnection(connectionString);
		}

		public void Open()
		{
			Inner.Open();
			TSql.BindFunctions(Inner);
		}

		public SqlCommand CreateCommand() => new SqlCommand(null, this);

		public SqlTransaction BeginTransaction() => new SqlTransaction(Inner.BeginTransaction());

		public void Dispose() => Inner.Dispose();
	}

	public sealed class SqlTransaction
	{
		internal readonly SQLiteTransaction Inner;

		internal SqlTransaction(SQLiteTransaction inner)
		{
			Inner = inner;
		}

		public void Commit() => Inner.Commit();

		public void Rollback() => Inner.Rollback();
	}

	public sealed class SqlCommand : IDisposable
	{
		private readonly SQLiteCommand command;

		public SqlCommand(string commandText, SqlConnection connection, SqlTransaction transaction = null)
		{
			CommandText = commandText;
			command = new SQLiteCommand(null, connection.Inner, transaction?.Inner);
		}

		public string CommandText { get; set; }

		public int CommandTimeout { get; set; } = 30;

		public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

		public int ExecuteNonQuery() => Prepare().ExecuteNonQuery();

		public SqlDataReader ExecuteReader() => new SqlDataReader(Prepare().ExecuteReader(), TSql.DecimalColumns(CommandText));

		private SQLiteCommand Prepare()
		{
			command.CommandText = TSql.ToSqlite(CommandText);
			command.CommandTimeout = CommandTimeout;
			command.Parameters.Clear();
			foreach (var parameter in Parameters.List)
			{
				// Unlike SqlClient, which sends typed values, this stub sends a DateTime to SQLite
				// as formatted text and a decimal as a double, so decimal parameters are not exact
				// here.
				command.Parameters.AddWithValue(parameter.Name, parameter.Value switch
				{
					null => DBNull.Value,
					DateTime d => TSql.Format(d),
					decimal m => (double)m,
					var v => v
				});
			}
			return command;
		}

		public void Dispose() => command.Dispose();
	}

	public sealed class SqlParameterCollection
	{
		internal readonly List<SqlParameter> List = new List<SqlParameter>();

		/// <summary>
		/// This stub ignores the SqlDbType and starts the value as null, unlike SqlClient, where
		/// the parameter keeps that type.
		/// </summary>
		public SqlParameter Add(string parameterName, SqlDbType sqlDbType) => AddWithValue(parameterName, null);

		public SqlParameter AddWithValue(string parameterName, object value)
		{
			var parameter = new SqlParameter { Name = parameterName, Value = value };
			List.Add(parameter);
			return parameter;
		}

		public void AddRange(Array values) => List.AddRange(values.Cast<SqlParameter>());
	}

	public sealed class SqlParameter
	{
		internal string Name;

		public object Value { get; set; }
	}

	/// <summary>
	/// A column's value gets the CLR type SQL Server gives its declared type; an expression column
	/// (no declared type) is Decimal when it is a CAST to decimal, Int32 when SQLite holds an
	/// integer, otherwise as SQLite holds it (Double, String).
	/// </summary>
	public sealed class SqlDataReader : IDisposable
	{
		private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
		{
			["int"] = typeof(int), ["smallint"] = typeof(short), ["tinyint"] = typeof(byte), ["bit"] = typeof(bool),
			["real"] = typeof(float), ["float"] = typeof(double), ["decimal"] = typeof(decimal), ["numeric"] = typeof(decimal),
			["money"] = typeof(decimal), ["datetime"] = typeof(DateTime), ["char"] = typeof(string), ["nchar"] = typeof(string),
			["varchar"] = typeof(string), ["nvarchar"] = typeof(string), ["text"] = typeof(string), ["ntext"] = typeof(string)
		};
		private readonly SQLiteDataReader reader;
		private readonly ISet<string> decimalColumns;

		internal SqlDataReader(SQLiteDataReader reader, ISet<string> decimalColumns)
		{
			this.reader = reader;
			this.decimalColumns = decimalColumns;
		}

		public int FieldCount => reader.FieldCount;

		public bool HasRows => reader.HasRows;

		public bool Read() => reader.Read();

		public string GetName(int i) => reader.GetName(i);

		public object this[string name] => this[reader.GetOrdinal(name)];

		public object this[int i]
		{
			get
			{
				object value = reader.GetFieldAffinity(i) switch
				{
					TypeAffinity.Null => DBNull.Value,
					TypeAffinity.Int64 => reader.GetInt64(i),
					TypeAffinity.Double => reader.GetDouble(i),
					TypeAffinity.Text => reader.GetString(i),
					_ => reader.GetValue(i)
				};
				if (value is DBNull)
				{
					return value;
				}
				if (!types.TryGetValue(Regex.Match(reader.GetDataTypeName(i), @"^\w*").Value, out var type))
				{
					type = decimalColumns.Contains(reader.GetName(i)) ? typeof(decimal) : value is long ? typeof(int) : value.GetType();
				}
				return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			}
		}

		public void Dispose() => reader.Dispose();
	}
}
