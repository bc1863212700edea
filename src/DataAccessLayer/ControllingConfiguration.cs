using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace Telrovik.DataAccessLayer
{
	/// <summary>
	/// Registers System.Data.SQLite's EF6 provider in code (there is no app.config) and turns off
	/// database creation, which that provider cannot do.
	/// </summary>
	public class ControllingConfiguration : DbConfiguration
	{
		public ControllingConfiguration()
		{
			SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
			SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
			SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
			SetDatabaseInitializer<ControllingContext>(null);
		}
	}
}
