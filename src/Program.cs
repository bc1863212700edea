/*
 * Runs one command between a legacy SQL Server database and a SQLite target database. It parses
 * the command, the two connection strings and the option pairs, then creates a ControllingContext
 * on the target and a DataMigrator configured with the legacy connection, table selection and
 * password handling. "check" prints the grouped errors and numbered solutions. "solve" reruns the
 * checks silently and applies one solution to the legacy database. "migrate" creates the tables
 * when the target file is new and then migrates. Any other accepted command fixes rich text. Exit
 * code 1 means a usage or run error, and 0 means success.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Telrovik.DataAccessLayer;
using Telrovik.DataMigrationLayer;
using static Telrovik.DataMigrationLayer.DataMigrator;

namespace Telrovik.Migrator
{
    /// <summary>
    /// The start: check, solve, migrate or fixrichtext, from a legacy database into a target one.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "Aufruf: check | solve <n> | migrate | fixrichtext \"<Legacy-Verbindung>\" \"<Ziel-Verbindung>\" [--skip A,B | --only A,B] [--passwords invalid | pattern:<Muster> | file:<Datei>]";

        internal static int Main(string[] args)
        {
            var command = args.FirstOrDefault();
            var solutionNumber = 0;
            // With "solve 3 A B" the number is 3 and the connections start at index 2. With "solve
            // x A B" TryParse fails, position stays 1, and the check below rejects the call.
            var position = command == "solve" && args.Length > 1 && int.TryParse(args[1], out solutionNumber) ? 2 : 1;
            // After the command, the arguments must be the two connections plus option pairs, so
            // their count is even. "migrate A B --skip X" has 4 after position 1 and passes; a
            // missing option value makes the count odd.
            if (!new[] { "check", "solve", "migrate", "fixrichtext" }.Contains(command) || command == "solve" && position == 1 || args.Length < position + 2 || (args.Length - position) % 2 != 0)
            {
                return Fail(Usage);
            }
            var legacy = args[position];
            var target = args[position + 1];
            IEnumerable<string> selector = null;
            MigratorSelectorMode? selectorMode = null;
            // Without --passwords, logins get invalid passwords.
            var passwordBehavior = LoginPasswordBehavior.SetInvalid;
            string passwordString = null;
            // Options may repeat, and later pairs overwrite earlier ones, so a second --skip or
            // --only replaces the first selector.
            for (var i = position + 2; i < args.Length; i += 2)
            {
                var value = args[i + 1];
                if (args[i] == "--skip" || args[i] == "--only")
                {
                    // Names are split at commas without trimming, so "A, B" yields " B".
                    selector = value.Split(',');
                    selectorMode = args[i] == "--skip" ? MigratorSelectorMode.Skip : MigratorSelectorMode.SelectedOnly;
                }
                else if (args[i] == "--passwords" && value == "invalid")
                {
                    passwordBehavior = LoginPasswordBehavior.SetInvalid;
                }
                else if (args[i] == "--passwords" && value.StartsWith("pattern:"))
                {
                    passwordBehavior = LoginPasswordBehavior.SetByPattern;
                    passwordString = value.Substring("pattern:".Length);
                }
                else if (args[i] == "--passwords" && value.StartsWith("file:"))
                {
                    passwordBehavior = LoginPasswordBehavior.SetByFile;
                    passwordString = value.Substring("file:".Length);
                }
                else
                {
                    return Fail(Usage);
                }
            }

            // This is checked before the context exists, because a missing target file is the
            // signal for migrate to create the tables.
            var targetIsNew = !File.Exists(new SQLiteConnectionStringBuilder(target).DataSource);
            using (var context = new ControllingContext(target))
            {
                var migrator = new DataMigrator(context, legacy, selector, selectorMode, passwordBehavior, passwordString);
                try
                {
                    switch (command)
                    {
                        case "check":
                            // Only the printout matters here; the numbers shown are the ones solve
                            // accepts.
                            GetSolutions(migrator, true);
                            break;
                        case "solve":
                            // The checks run again without printing, so number n matches check's
                            // [n] as long as the legacy data has not changed in between.
                            var solutions = GetSolutions(migrator, false);
                            if (solutionNumber < 1 || solutionNumber > solutions.Count)
                            {
                                return Fail($"Es gibt keine Lösung {solutionNumber}.");
                            }
                            // The solution works on the legacy database over its own connection,
                            // not on the target.
                            using (var connection = new SqlConnection(legacy))
                            {
                                connection.Open();
                                solutions[solutionNumber - 1].Run(connection);
                            }
                            Console.WriteLine($"{solutions[solutionNumber - 1].Title}: ausgeführt.");
                            break;
                        case "migrate":
                            // The tables are created only for a file that did not exist before the
                            // run; an existing target is migrated as it is.
                            if (targetIsNew)
                            {
                                TargetTables.Create(context);
                            }
                            migrator.StartMigration();
                            break;
                        default:
                            migrator.FixRichText();
                            break;
                    }
                }
                catch (InvalidOperationException exception) when (exception.TargetSite?.DeclaringType == typeof(DataMigrator))
                {
                    // The migrator refuses a skip that other migrators depend on.
                    return Fail(exception.Message);
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs the checks and numbers every solution that an error offers, from 1, in the order
        /// they are printed.
        /// </summary>
        private static IList<Solution> GetSolutions(DataMigrator migrator, bool print)
        {
            var solutions = new List<Solution>();
            foreach (var group in migrator.Check())
            {
                if (print) Console.WriteLine(group.Key);
                foreach (var error in group)
                {
                    if (print) Console.WriteLine("  " + error);
                    // The solutions are the generic type arguments of the error's type: an error
                    // of type E<A, B> offers A and then B, and a non-generic error offers none.
                    var solutionTypes = error.GetType().IsGenericType ? error.GetType().GetGenericArguments() : Type.EmptyTypes;
                    foreach (var solutionType in solutionTypes)
                    {
                        // Each solution type must have a constructor that takes the error's Data
                        // as its only argument.
                        var solution = (Solution)Activator.CreateInstance(solutionType, error.Data);
                        solutions.Add(solution);
                        if (print) Console.WriteLine($"    [{solutions.Count}] {solution.Title} - {solution.Description}");
                    }
                }
            }
            return solutions;
        }

        /// <summary>
        /// Writes to standard error and gives exit code 1, so callers can tell failure from
        /// success.
        /// </summary>
        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
