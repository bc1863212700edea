using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Telrovik.DataMigrationLayer.TableMigrators;
using Telrovik.DataModels.Staff;
using Telrovik.Utils;

namespace Telrovik.DataMigrationLayer
{
  /// <summary>
  /// Drives all table migrators in dependency order and reports progress and remaining time on the
  /// console.
  /// </summary>
  public class DataMigrator
  {

    public enum MigratorSelectorMode
    {
      // Selected migrator types will be skipped
      Skip,
      // Non-selected migrator types will be skipped
      // Additional, all of their dependendant types will be skipped.
      // This will cause undesired data within the context.
      SelectedOnly,
    }

    public enum LoginPasswordBehavior
    {
      // Logins get no password, so nobody can log on with them until one is set.
      SetInvalid,
      // Use any logic that is in CreateNewUserLogin or wherever the logic resides in the application code.
      SetByPattern,
      // Use the contents of the supplied file to set the passwords.
      // Each line holds the user name, a tab, then the password.
      SetByFile,
    }

    internal DbContext Context { get; }

    private readonly IEnumerable<string> migratorSelector;
    private readonly MigratorSelectorMode migratorSelectorMode;
    internal string LegacyConnectionString { get; }
    
    /// <summary>
    /// Kept in execution order: a migrator is added only after every migrator it requires is
    /// already here.
    /// </summary>
    private IList<TableMigrator> Migrators { get; } = new List<TableMigrator>();

    internal TableMigrator GetMigrator<T>() where T : TableMigrator
    {
      return Migrators.SingleOrDefault(m => m.GetType() == typeof(T));
    }

    private Person fakePerson;
    /// <summary>
    /// A fake person who is responsible for all people,
    /// who are without this information in the legacy database.
    /// </summary>
    internal Person FakePerson => fakePerson ?? (fakePerson = GetFakePerson());

    // ReSharper disable once RCS1159
    // Reason: False positive
    private readonly Stopwatch stopwatch = new Stopwatch();
    private readonly object writeObject = new object();
    private int baseLeftPosition;

    public DataMigrator(DbContext context, string connectionStringLegacyDatabase,
      IEnumerable<string> migratorSelector = null, MigratorSelectorMode? selectorMode = null,
      LoginPasswordBehavior loginPasswordBehavior = LoginPasswordBehavior.SetInvalid,
      string loginPasswordString = null)
    {
      Context = context;
      LegacyConnectionString = connectionStringLegacyDatabase;
      this.migratorSelector = migratorSelector ?? Array.Empty<string>();
      this.migratorSelectorMode = selectorMode ?? MigratorSelectorMode.Skip;
      PasswordBehavior = loginPasswordBehavior;
      PasswordString = loginPasswordString;
    }

    internal LoginPasswordBehavior PasswordBehavior { get; }
    internal string PasswordString { get; }

    /// <summary>
    /// Checks defined things to fix and returns them
    /// </summary>
    /// <param name="progress">Used to keep caller informed about the progress.</param>
    /// <returns>The found errors, grouped by migrator.</returns>
    public IEnumerable<IGrouping<string, CheckError>> Check(IProgress<double> progress = null)
    {
      SetUpMigrators();
      int current = 0;
      foreach (var migrator in Migrators)
      {
        var migratorName = migrator.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? migrator.GetType().Name;
        IEnumerable<CheckError> results = null;
        try
        {
          results = migrator.GetErrors();
        }
        catch (NotImplementedException)
        {
          Console.WriteLine($"{migrator.GetType().Name}: Nicht implementiert.");
          continue;
        }
        if (results.Count() > 0)
        {
          // Every error carries the same key, so the grouping always yields exactly one group.
          yield return results.GroupBy(e => migratorName).Single();
        }
        progress?.Report((double)++current / Migrators.Count);
      }
    }

    /// <summary>
    /// Starts the migration.
    /// </summary>
    public void StartMigration()
    {
      // The fake person is saved before the migrators run, so they can reference it as an existing
      // row.
      SaveFakePerson();
      SetUpMigrators();
      Migrate();
    }

    /// <summary>
    /// Fixes RichTexts
    /// </summary>
    public void FixRichText()
    {
      SetupMigratorsFixingRichText();
      foreach (IFixesRichText fixRtTable in Migrators.OfType<IFixesRichText>())
      {
        Console.Write($"{fixRtTable.GetType().Name}: ");
        fixRtTable.FixRichText();
        Console.WriteLine("Abgeschlossen.");
      }
    }

    private void SaveFakePerson()
    {
      if (Context.Set<Person>().FirstOrDefault(p => p.PN == FakePerson.PN) == null)
      {
        // Save it without disabling auto-detect-changes
        Context.Set<Person>().Add(FakePerson);
        Context.SaveChanges();
      }
    }

    private Person GetNewFakePerson()
     => new Person
     {
       Vorname = "Database",
       Nachname = "Migrator",
       PN = "DBM001",
       Kategorie = new Personalkategorie {Name = "Automatisch angelegte Personen"},
       CreatedAt = DateTime.Now,
       ModifiedAt = DateTime.Now,
     };

    /// <summary>
    /// A fake person who is responsible for all people,
    /// who are without this information in the legacy database.
    /// </summary>
    private Person GetFakePerson()
      => Context.Set<Person>().Where(p => p.PN == "DBM001").SingleOrDefault() ?? GetNewFakePerson();

    private void SetUpMigrators()
    {
      Migrators.Clear();
      if (migratorSelectorMode == MigratorSelectorMode.Skip)
      {
        SetUpMigratorsWithSkip();
      }
      else
      {
        SetUpMigratorsWithSelectedOnly();
      }
    }

    private void SetupMigratorsFixingRichText()
    {
      IEnumerable<Type> migratorTypesFixingRichtext =
        AssemblyUtils.GetTypesDerived(typeof(TableMigrator), false)
          .Where(t => !t.IsAbstract && AssemblyUtils.Implements<IFixesRichText>(t));
      Migrators.Clear();

      foreach (Type migratorType in migratorTypesFixingRichtext)
      {
        CreateMigrator(migratorType);
      }
    }

    private void SetUpMigratorsWithSkip()
    {

      // Anforderungen sind zwangsläufig zu erfüllen.
      Type[] preMigrators =
      {
     typeof(PersonalkategorieMigrator),
     typeof(PersonMigrator)
   };
      foreach (Type preMigratorType in preMigrators)
      {
        CreateMigrator(preMigratorType);
      }

      Dictionary<Type, IEnumerable<Type>> typesWithRequires = AssemblyUtils.GetTypesDerived(typeof(TableMigrator), false)
        .Where(t => !preMigrators.Contains(t) && !t.IsAbstract
            // Nicht zu überspringende rausfiltern
            && !migratorSelector.Any(sm => MigratorIsMatch(t.Name, sm))
            && !migratorSelector.Any(sm => MigratorIsMatch(t.Name, sm + "Migrator")))
        .ToDictionary(t => t, t => t.GetCustomAttributes<RequiresMigratorAttribute>(true)
          .SelectMany(a => a.RequiredTypes));

      // Dependency names are matched like the filter above, with and without the "Migrator" suffix.
      if (typesWithRequires.Any(e => e.Value.Any(t => migratorSelector.Any(sm => MigratorIsMatch(t.Name, sm) || MigratorIsMatch(t.Name, sm + "Migrator")))))
      {
        throw new InvalidOperationException("Es gibt Migratoren, die von mindestens einem der zu überspringenden abhängig ist.");
      }

      // Each pass adds every migrator whose requirements are already present; a requirement that
      // is abstract or cyclic never becomes present, so the loop keeps spinning.
      while (typesWithRequires.Count > 0)
      {
        foreach (Type typeWithRequires in typesWithRequires
          .Where(t => t.Value.All(requiredType =>
            // Checken, ob die benötigten Migratoren schon gemigrated wurden.
            Migrators.Any(migrator => migrator.GetType() == requiredType)))
          .Select(t => t.Key).ToList())
        {
          CreateMigrator(typeWithRequires);
          typesWithRequires.Remove(typeWithRequires);
        }
      }
    }

    private void SetUpMigratorsWithSelectedOnly()
    {
      var allMigratorTypes = AssemblyUtils.GetTypesDerived(typeof(TableMigrator), false)
        .Where(t => !t.IsAbstract && migratorSelector.Any(sm => MigratorIsMatch(t, sm)));
      // Requirements outside the selection are dropped, so selected migrators run without their
      // prerequisites.
      var typesWithRequires = allMigratorTypes.ToDictionary(t => t, t
          => t.GetCustomAttributes<RequiresMigratorAttribute>().SelectMany(a => a.RequiredTypes)
            .Where(rt => allMigratorTypes.Contains(rt)));

      while (typesWithRequires.Count > 0)
      {
        foreach (Type typeWithRequires in typesWithRequires
          .Where(t => t.Value.All(rt => Migrators.Any(migrator => migrator.GetType() == rt))).Select(t => t.Key).ToArray())
        {
          CreateMigrator(typeWithRequires);
          typesWithRequires.Remove(typeWithRequires);
        }
      }
    }

    private static bool MigratorIsMatch(Type migratorType, string req)
    {
      string typeName = migratorType.Name;

      // If the migrator is generic, remove the generic type tick.
      // Example: TableMigrator<Person> becomes TableMigrator
      if (typeName.Contains('`'))
      {
        typeName = typeName.Substring(0, typeName.IndexOf('`'));
      }

      // Maybe the request is missing "Migrator"
      // Example: null becomes NullMigrator
      return MigratorIsMatch(typeName, req) || MigratorIsMatch(typeName, req + "Migrator") ||
        // Maybe its an child class of something like BaseKonstruktDateimappeMigrator
        // Use the child class, but match case on the base class.
        AssemblyUtils.Implements<TableMigrator>(migratorType.BaseType) && MigratorIsMatch(migratorType.BaseType, req);
    }

    private static bool MigratorIsMatch(string input, string req)
    => Regex.IsMatch(input, "^" + Regex.Escape(req).Replace(@"\?", ".").Replace(@"\*", ".*") + "$");

    private IEnumerable<Type> GetRequiredMigrators(Type type)
    {
      yield return type;
      foreach (Type required in type.GetCustomAttributes<RequiresMigratorAttribute>(true)
        .SelectMany(a => a.RequiredTypes).SelectMany(t => GetRequiredMigrators(t)))
      {
        yield return required;
      }
    }

    private void Migrate()
    {
      // Change detection is disabled during bulk inserts for speed and re-enabled before
      // PostMigrate, which runs only after every table has been migrated.
      Context.Configuration.AutoDetectChangesEnabled = false;
      foreach (var migrator in Migrators)
      {
        Console.Write(string.Format("{0,-50}", migrator.GetType().Name));
        // The column where progress is redrawn; it stays 0 when output is redirected, since there
        // is no cursor.
        baseLeftPosition = Console.IsOutputRedirected ? 0 : Console.CursorLeft;
        stopwatch.Reset();
        stopwatch.Start();
        var progress = new Progress<double>(DisplayProgress);
        migrator.MigrateTable(progress);
        stopwatch.Stop();
        // Overwrites the progress text with the elapsed time; redirected output has no cursor.
        if (!Console.IsOutputRedirected)
        {
          Console.SetCursorPosition(baseLeftPosition, Console.CursorTop);
        }
        Console.WriteLine($"{stopwatch.Elapsed,21:h':'mm':'ss','ff}");
      }
      Context.Configuration.AutoDetectChangesEnabled = true;
      foreach (var migrator in Migrators)
      {
        Console.Write(String.Format("=> {0,-47}", migrator.GetType().Name));
        stopwatch.Reset();
        stopwatch.Start();
        migrator.PostMigrate();
        stopwatch.Stop();
        Console.WriteLine($"{stopwatch.Elapsed,21:h':'mm':'ss','ff}");
      }
    }

    private void DisplayProgress(double progress)
    {
      // Do not display progress when output is redirected.
      if (Console.IsOutputRedirected ||
        Console.IsErrorRedirected ||
        OperatingSystem.IsWindows() && !Console.CursorVisible)
      {
        return;
      }
      // Progress callbacks can arrive on other threads; if a redraw is already running, the update
      // is skipped instead of waiting.
      if (Monitor.TryEnter(writeObject))
      {
        try
        {
          Console.SetCursorPosition(baseLeftPosition, Console.CursorTop);
          // Remaining time is scaled from elapsed time: 30 s elapsed at 0.25 gives 30000 / 0.25 *
          // 0.75 = 90000 ms, or 1:30.
          TimeSpan estimatedTimeLeft = new TimeSpan(0, 0, 0, 0,
            (int)(stopwatch.Elapsed.TotalMilliseconds / progress * (1d - progress)));
          if (estimatedTimeLeft.TotalMinutes >= 1)
          {
            Console.Write("noch ");
            if (estimatedTimeLeft.TotalHours >= 1)
            {
              Console.Write(String.Format("{0,-8:h':'mm':'ss}", estimatedTimeLeft));
            }
            else
            {
              Console.Write(String.Format("{0,-8:mm':'ss}", estimatedTimeLeft));
            }
          }
          else
          {
            // 13 blanks cover "noch " plus the 8-character time, erasing an earlier estimate once
            // less than a minute is left.
            Console.Write(new string(' ', 13));
          }
          Console.Write(String.Format("{0,8:P2}", progress));
        }
        finally
        {
          Monitor.Exit(writeObject);
        }
      }
    }

    private void CreateMigrator<T>() where T : TableMigrator
    => CreateMigrator(typeof(T));

    private void CreateMigrator(Type type)
    {
      if (!AssemblyUtils.Implements<TableMigrator>(type))
      {
        throw new ArgumentException(type.Name + " ist kein TableMigrator", nameof(type));
      }
      // Each migrator needs a constructor that takes a DataMigrator; otherwise this call throws.
      var migrator = (TableMigrator)Activator.CreateInstance(type, this);
      Migrators.Add(migrator);

    }
  }
}
