/*
 * Collects the table names to leave out of copying by instantiating every loaded implementation of
 * ITablesExcludingProvider and merging what they return.
 */
using JALMEFEN.DbServices.Configuration;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Utils;
using System.Linq;
using System;
using System.Collections.Generic;

namespace JALMEFEN.BulkInsert
{
	internal static class TablesCopyingProvider
	{
		/// <summary>
		/// The Lazy caches only the method delegate, not the set, so each GetAllExcludedTables call
		/// runs the assembly scan again and builds a new set.
		/// </summary>
		private static readonly Lazy<Func<HashSet<string>>> TablesToExcludeFromCopying = new Lazy<Func<HashSet<string>>>(() => GetTablesToExcludeFromCopying, System.Threading.LazyThreadSafetyMode.PublicationOnly);
		
		private static HashSet<string> GetTablesToExcludeFromCopying()
		{
			// Names are compared ordinal, ignoring case, so the same table from several providers
			// appears once.
			return new HashSet<string>(ReflectionUtils.EnumarateImplementationsAcrossAllLoadedAssemblies(typeof(ITablesExcludingProvider)).SelectMany(providerType =>
			{
				try
				{
					return ((ITablesExcludingProvider)Activator.CreateInstance(providerType)).GetExcludedFromCopyingTables();
				}
				catch (Exception)
				{
					// A provider that cannot be created or throws contributes no tables.
					return Enumerable.Empty<string>();
				}
			}), StringComparer.OrdinalIgnoreCase);
		}
		
		internal static HashSet<string> GetAllExcludedTables()
		{
			return TablesToExcludeFromCopying.Value();
		}
	}
}
