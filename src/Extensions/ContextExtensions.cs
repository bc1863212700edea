/*
 * Scopes a DbContext with automatic change detection switched off: AsUntracked creates an
 * Untracked, and its Dispose switches detection back on.
 */
using System;
using System.Data.Entity;

namespace Telrovik.DataMigrationLayer.Extensions
{
	internal class Untracked : IDisposable
	{
		private readonly DbContext context;

		public Untracked(DbContext context)
		{
			this.context = context ?? throw new ArgumentNullException(nameof(context));
			context.Configuration.AutoDetectChangesEnabled = false;
		}

		public void Dispose()
		{
			// Sets true, not the value that was in place at construction.
			context.Configuration.AutoDetectChangesEnabled = true;
		}
	}

	internal static class UntrackedExtensions
	{
		public static Untracked AsUntracked(this DbContext context)
			=> new Untracked(context);
	}
}
