/*
 * Moves rows of a legacy permission table into the access control lists of existing T entities,
 * adding one AccessListPerson with no base access per row. Derived classes name the table, the
 * reference key and the referenced table. They may also call HasExtendedPermission, and the
 * persons it selects then get one extra permission flag. GetErrors reports rows whose person or
 * referenced object has no match in the legacy data. MigrateTable fills every entity from a single
 * cache, saves once, and then detaches everything it touched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Permission;
using Telrovik.DataMigrationLayer.Solutions;

namespace Telrovik.DataMigrationLayer.TableMigrators
{
  internal abstract class BaseObjectBerechtigungMigrator<T> : TableMigrator
    where T : BusinessBaseObject, IAccessListControlled
  {

    public BaseObjectBerechtigungMigrator(DataMigrator migrator)
      : base(migrator)
    { }

    protected override string KeyField => throw new NotImplementedException();

    protected virtual string WhereCondition { get; }

    protected abstract string RefEntityName { get; }
    protected abstract string RefEntityKey { get; }
    protected abstract string RefEntityTable { get; }
    protected abstract string RefBaseNumber { get; }

    private ExtendedPermission extendedPermission;
    private IList<string> extendedPermissionPersons;

    private readonly ICollection<object> objectsToDetach = new HashSet<object>();

    public override IEnumerable<CheckError> GetErrors()
      => InternalCheckReference("Person", TableName, "PN", "tblPersonaldaten")
        .Concat(InternalCheckReference(RefEntityName, TableName, RefEntityKey, RefEntityTable));

    /// <summary>
    /// Each source row whose key value has no matching row in the target table yields one error,
    /// labelled with the concrete class's DisplayName. The error carries DeleteInvalidReference
    /// data for that value.
    /// </summary>
    private IEnumerable<CheckError> InternalCheckReference(string displayName, string sourceTable,
      string key, string targetTable)
      =>
        from i in GetDatabaseRows($"SELECT {key} FROM {sourceTable} WHERE NOT EXISTS (SELECT {key} FROM {targetTable} WHERE {key}={sourceTable}.{key})")
        select new CheckError<DeleteInvalidReference>(GetType().GetCustomAttribute<DisplayNameAttribute>().DisplayName
        , $"{displayName} {i[key]} existiert nicht", new DeleteInvalidReference.Data((string)i[key], TableName, key));

    public override void MigrateTable(IProgress<double> progress = null)
    {
      // With RefEntityKey "ProjNr" and RefBaseNumber "P000", this gives " WHERE ProjNr != 'P000'".
      // Any WhereCondition is then appended with AND.
      string where = " WHERE " + RefEntityKey + " != '" + RefBaseNumber + "'";
      if (!string.IsNullOrEmpty(WhereCondition))
      {
        where += " AND " + WhereCondition;
      }

      IEnumerable<IDictionary<string, object>> rows = GetDatabaseRows($"SELECT {TableName}.* FROM {TableName}{where}");
      // total is a double, so the division is fractional: after 3 of 4 rows, 0.75 is reported. The
      // final Report(1) also covers an empty result, where the loop reports nothing.
      double total = rows.Count();
      int current = 0;
      foreach (IDictionary<string, object> row in rows)
      {
        T entity = GetObject(row[RefEntityKey].ToString());
        objectsToDetach.Add(entity);
        objectsToDetach.Add(entity.AccessControlList);
        var pn = Cast<string>(row["PN"]);
        AccessListPerson aclp = new AccessListPerson
        {
          Principal = GetPersonByPN(pn),
          Permission = PermissionAccess.None,
          AccessControlList = entity.AccessControlList,
        };
        AddExtendedPermissions(pn, aclp);
        entity.AccessControlList.Persons.Add(aclp);
        objectsToDetach.Add(aclp);
        progress?.Report(++current / total);
      }
      progress?.Report(1);
      Context.SaveChanges();
      // Detaching after the single SaveChanges takes the entities, their lists and the new entries
      // out of the context's change tracking.
      foreach (var detachable in objectsToDetach)
      {
        ((IObjectContextAdapter)Context).ObjectContext.Detach(detachable);
      }
      objectsToDetach.Clear();
    }
    /// <summary>
    /// The PN list is filled at call time, so it must run before MigrateTable to have any effect. A
    /// later call replaces both the flag and the list.
    /// </summary>
    protected void HasExtendedPermission(ExtendedPermission permission, string table, string condition)
    {
      extendedPermission = permission;
      extendedPermissionPersons =
        GetDatabaseRows($"SELECT PN FROM {table} WHERE {condition}")
          .Select(data => Cast<string>(data["PN"])).ToList();
    }

    private void AddExtendedPermissions(string pn, AccessListPerson item)
    {
      // When HasExtendedPermission was never called, the list is null and no flag is added.
      // Otherwise the flag is ORed into any that are already set.
      if (extendedPermissionPersons?.Contains(pn) ?? false)
      {
        item.ExtendedPermissions |= extendedPermission;
      }
    }
    
    Dictionary<string, T> baseObjectCache = null;
    protected T GetObject(string number)
    {
      // The cache is filled on first use with every T entity, including its access control list,
      // and keyed by Nummer. A duplicate Nummer makes Add throw ArgumentException.
      if (baseObjectCache == null)
      {
        // Not thread safe
        baseObjectCache = new Dictionary<string, T>();
        foreach (var baseObject in Context.Set<T>()
            .Include(e => e.AccessControlList))
        {
          baseObjectCache.Add(baseObject.Nummer, baseObject);
        }
      }
      // An unknown number is printed first, and the indexer below then throws KeyNotFoundException
      // for it.
      if (!baseObjectCache.ContainsKey(number))
      {
        Console.WriteLine($"{number} not found");
      }
      return baseObjectCache[number];
    }

    public override void PostMigrate(IProgress<double> progress = null)
    {
    }
  }
}
