using System;
using System.Collections.Generic;
using Telrovik.Utils;

namespace Telrovik.DataMigrationLayer
{
  /// <summary>
  /// Must be applied on TableMigrator classes to defines which types
  /// need to be migrated before the applying one does.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
  internal sealed class RequiresMigratorAttribute : Attribute
  {
    public IEnumerable<Type> RequiredTypes { get; }

    /// <summary>
    /// Checked when the attribute is read through reflection, so a non-migrator type makes that
    /// reflection call throw.
    /// </summary>
    public RequiresMigratorAttribute(params Type[] types)
    {
      foreach (Type type in types)
      {
        if (!AssemblyUtils.Implements<TableMigrator>(type))
        {
          throw new ArgumentException($"Der Typ {type.Name} ist kein {nameof(TableMigrator)}.", nameof(type));
        }
      }

      this.RequiredTypes = types;
    }
  }
}
