/*
 * Builds the Entity Framework 6 model of the SQLite target database and the context that reads and
 * writes it. The string constructor wraps the connection string in a SQLiteConnection that the
 * context owns, while the other constructor takes ownership from the caller's flag.
 * OnModelCreating registers every top-level class of the data-model namespaces as an entity,
 * leaving out the three abstract roots, and then adds the links that convention cannot infer:
 * Person's references to itself, the one-way many-to-many lists and the AllChildren closure
 * tables.
 */
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SQLite;
using System.Linq;
using Telrovik.DataModels.Base;
using Telrovik.DataModels.Business;
using Telrovik.DataModels.Controlling.Umlage;
using Telrovik.DataModels.Staff;
using Telrovik.Shared;

namespace Telrovik.DataAccessLayer
{
	/// <summary>
	/// The target model on SQLite: one table per entity family (TPH), store-generated keys, AllChildren
	/// read from a "&lt;Table&gt;AllChildren" view with the columns AncestorId and DescendantId.
	/// </summary>
	[DbConfigurationType(typeof(ControllingConfiguration))]
	public class ControllingContext : DbContext
	{
		public ControllingContext(string connectionString) : this(new SQLiteConnection(connectionString), true)
		{
		}

		public ControllingContext(DbConnection connection, bool contextOwnsConnection) : base(connection, contextOwnsConnection)
		{
		}

		/// <summary>
		/// Detects changes first even while automatic detection is off, so changes to loaded objects and
		/// to objects already added are saved too.
		/// </summary>
		public override int SaveChanges()
		{
			ChangeTracker.DetectChanges();
			return base.SaveChanges();
		}

		protected override void OnModelCreating(DbModelBuilder modelBuilder)
		{
			// Table names then equal the class names, which the "<Table>AllChildren" names mapped
			// below rely on.
			modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
			// Every decimal column gets 28 digits with 10 after the point, so a Preis of 12.5 is
			// stored as 12.5000000000.
			modelBuilder.Properties<decimal>().Configure(p => p.HasPrecision(28, 10));
			var bases = new[] { typeof(Minimal), typeof(EntityBase), typeof(BusinessBaseObject) };
			// These roots get no table of their own, so each derived family, such as
			// KostenartBase, forms its own hierarchy.
			modelBuilder.Ignore(bases);
			// Fraction's members are stored as columns of each owning table, not in a table of
			// their own.
			modelBuilder.ComplexType<Fraction>();
			// Abstract family bases such as KostenartBase pass this filter too. A new class in any
			// Telrovik.DataModels.* namespace becomes an entity automatically, while a nested
			// class has to be reachable from a registered type.
			foreach (var type in typeof(Minimal).Assembly.GetTypes().Where(t => t.IsClass && !t.IsNested && !bases.Contains(t) && t.Namespace?.StartsWith("Telrovik.DataModels.") == true))
			{
				modelBuilder.RegisterEntityType(type);
			}
			// Person's audit references point back to Person itself, so they are declared here as
			// optional and one-way, each with its own key.
			modelBuilder.Entity<Person>().HasOptional(e => e.CreatedBy).WithMany();
			modelBuilder.Entity<Person>().HasOptional(e => e.ModifiedBy).WithMany();
			// With no collection on the other side, EF keeps each of these many-to-many lists in a
			// join table of its own.
			modelBuilder.Entity<Kostenträger>().HasMany(e => e.Leistungsgruppen).WithMany();
			modelBuilder.Entity<VariableKStKStUmlage>().HasMany(e => e.Kostenarten).WithMany();
			modelBuilder.Entity<KStKTrUmlage>().HasMany(e => e.Kostenarten).WithMany();
			modelBuilder.Entity<KTrKTrUmlage>().HasMany(e => e.Kostenträger).WithMany();
			// The owner is the left key and each descendant is the right key. A row (5, 9) puts
			// entity 9 into AllChildren of entity 5.
			modelBuilder.Entity<KostenartBase>().HasMany(e => e.AllChildren).WithMany()
				.Map(m => m.ToTable("KostenartBaseAllChildren").MapLeftKey("AncestorId").MapRightKey("DescendantId"));
			modelBuilder.Entity<KostenstelleBase>().HasMany(e => e.AllChildren).WithMany()
				.Map(m => m.ToTable("KostenstelleBaseAllChildren").MapLeftKey("AncestorId").MapRightKey("DescendantId"));
			modelBuilder.Entity<KostenträgerBase>().HasMany(e => e.AllChildren).WithMany()
				.Map(m => m.ToTable("KostenträgerBaseAllChildren").MapLeftKey("AncestorId").MapRightKey("DescendantId"));
			modelBuilder.Entity<ProjektBase>().HasMany(e => e.AllChildren).WithMany()
				.Map(m => m.ToTable("ProjektBaseAllChildren").MapLeftKey("AncestorId").MapRightKey("DescendantId"));
		}
	}
}
