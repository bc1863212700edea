// Stands in for SQL Server's EF provider creating the target tables: creates the EF model's store tables on SQLite.
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Linq;

namespace System.Data.SqlClient
{
	public static class TargetTables
	{
		private const string AllChildren = "AllChildren";

		/// <summary>
		/// Creates a table for each store entity set of the context's model. A set named "&lt;Table&gt;AllChildren"
		/// becomes a recursive view instead, listing every (ancestor, descendant) pair along Table.ParentId.
		/// </summary>
		public static void Create(DbContext context)
		{
			var container = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityContainer>(DataSpace.SSpace).Single();
			var tables = container.EntitySets.Select(s => s.Table ?? s.Name).ToList();
			foreach (var set in container.EntitySets)
			{
				var name = set.Table ?? set.Name;
				var owner = name.EndsWith(AllChildren) ? name.Substring(0, name.Length - AllChildren.Length) : null;
				context.Database.ExecuteSqlCommand(tables.Contains(owner) ? GetView(name, owner, set.ElementType) : GetTable(name, set.ElementType));
			}
		}

		private static string GetTable(string name, EntityType type)
		{
			var columns = type.Properties.Select(p => p.StoreGeneratedPattern == StoreGeneratedPattern.Identity
				? $"\"{p.Name}\" INTEGER PRIMARY KEY AUTOINCREMENT"
				: $"\"{p.Name}\" {p.TypeName}{(p.Nullable ? "" : " NOT NULL")}").ToList();
			if (!type.KeyProperties.Any(p => p.StoreGeneratedPattern == StoreGeneratedPattern.Identity))
			{
				columns.Add($"PRIMARY KEY ({string.Join(", ", type.KeyProperties.Select(p => $"\"{p.Name}\""))})");
			}
			return $"CREATE TABLE \"{name}\" ({string.Join(", ", columns)})";
		}

		private static string GetView(string name, string owner, EntityType type)
		{
			var ancestor = type.KeyProperties[0].Name;
			var descendant = type.KeyProperties[1].Name;
			return $"CREATE VIEW \"{name}\" AS WITH RECURSIVE t(a, d) AS (" +
				$"SELECT \"ParentId\", \"Id\" FROM \"{owner}\" WHERE \"ParentId\" IS NOT NULL " +
				$"UNION SELECT t.a, c.\"Id\" FROM t JOIN \"{owner}\" c ON c.\"ParentId\" = t.d) " +
				$"SELECT a AS \"{ancestor}\", d AS \"{descendant}\" FROM t";
		}
	}
}
