using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Telrovik.DataAccessLayer;

namespace Telrovik.DataMigrationLayer.Tests
{
	/// <summary>
	/// A legacy database made from stubs/legacy-sample.sql and a test's own SQL in a new temp folder,
	/// with the start run on it in a child process, as a user runs it.
	/// </summary>
	internal sealed class Legacy
	{
		private static readonly string sample = File.ReadAllText(Path.Combine(FindRoot(AppContext.BaseDirectory), "stubs", "legacy-sample.sql"));

		public Legacy(params string[] sql)
		{
			Folder = Directory.CreateTempSubdirectory().FullName;
			foreach (var text in sql.Prepend(sample))
			{
				Execute(Connection, text);
			}
		}

		public string Folder { get; }

		public string Connection => $"Data Source={Folder}/legacy.db";

		public string Target => $"Data Source={Folder}/target.db";

		/// <summary>
		/// Runs the start with the command (e.g. "solve 2"), the two databases and the options.
		/// </summary>
		public (int ExitCode, string Output) Run(string command, params string[] options)
		{
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (var argument in new[] { typeof(DataMigrator).Assembly.Location }.Concat(command.Split(' ')).Append(Connection).Append(Target).Concat(options))
			{
				start.ArgumentList.Add(argument);
			}
			using (var process = Process.Start(start))
			{
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd() + error.Result;
				process.WaitForExit();
				return (process.ExitCode, output);
			}
		}

		/// <summary>
		/// The check in this process, as the start runs it.
		/// </summary>
		public IList<IGrouping<string, CheckError>> Check(DataMigrator.MigratorSelectorMode mode = DataMigrator.MigratorSelectorMode.Skip, params string[] selector)
		{
			using (var context = new ControllingContext(Target))
			{
				return new DataMigrator(context, Connection, selector, mode).Check().ToList();
			}
		}

		public static void Execute(string connection, string sql)
		{
			using (var db = new SQLiteConnection(connection))
			{
				db.Open();
				new SQLiteCommand(sql, db).ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The first column of every row, joined with '|'.
		/// </summary>
		public static string Query(string connection, string sql)
		{
			using (var db = new SQLiteConnection(connection))
			{
				db.Open();
				using (var reader = new SQLiteCommand(sql, db).ExecuteReader())
				{
					var values = new List<string>();
					while (reader.Read())
					{
						values.Add(Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture));
					}
					return string.Join("|", values);
				}
			}
		}

		private static string FindRoot(string folder) =>
			Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
	}
}
