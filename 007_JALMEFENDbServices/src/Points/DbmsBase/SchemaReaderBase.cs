using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Model.Schema;

namespace JALMEFEN.DbServices.Points.DbmsBase
{
	/// <summary>
	/// Base for engine-specific schema readers; caches are filled lazily by derived classes and
	/// reset together by ClearCache.
	/// </summary>
	public abstract class SchemaReaderBase
	{
		/// <summary>
		/// Shared instance returned for tables without foreign keys, so callers must not modify the
		/// list they get back.
		/// </summary>
		protected static readonly List<TableForeignKey> emptyFKList = new List<TableForeignKey>();

		/// <summary>
		/// Keyed by table name; null means the column cache has not been filled or was cleared.
		/// </summary>
		protected IDictionary<string, Tuple<EntityType, List<TableColumn>>> columns;
		protected IDictionary<string, List<TableIndex>> indices;
		protected IDictionary<string, List<TablePartition>> partitions;
		protected IDictionary<string, List<TableForeignKey>> fkNaturals;

		protected List<Trigger> rawTriggers;
		protected readonly Func<DbAdapterBase> adapterSupplier;

		protected readonly SqlScripterBase Scripter;

		public bool OmitTriggersAndFks;

		/// <summary>Call this before using <see cref="GetIndices"/> to ensure that indexes are loaded.</summary>
		public abstract List<TableIndex> GetIndices(string tableName, CacheUsage useCache = CacheUsage.FillCacheIfNeeded);

		/// <summary>Call this before using <see cref="GetPartitions"/> to ensure that partitions are loaded.</summary>
		public abstract List<TablePartition> GetPartitions(string tableName, CacheUsage useCache = CacheUsage.FillCacheIfNeeded);
		protected abstract void ensureNaturalFKs();
		public abstract IEnumerable<TableForeignKey> GetForeignKeysInTriggers(string tableName, out List<Trigger> otherTriggers);
		public abstract IEnumerable<TableForeignKey> GetOrphanedFks();
		internal abstract IEnumerable<Trigger> GetTriggers();

		protected abstract TableHeader buildTableHeaderFromColumnsAndIndices(string tableName);
		protected abstract List<TableColumn> readColumnsInTable(string tableName, out EntityType type);
		protected abstract bool ensureAllColumnsCached(int timeout = 30);
		/// <summary>
		/// Do not call ensureAllColumnsCached, just read single column
		/// </summary>
		public abstract TableColumn ReadSingleColumn(string tableName, string columnName);
		public abstract bool TableExists(string tableName);
		public abstract bool ViewExists(string tableName);

		/// <summary>Obtains a list of user-defined tables.</summary>
		public List<string> GetTableNames()
		{
			List<string> names = new List<string>();
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand select = adapter.createCommand())
			{
				select.CommandText = Scripter.selectTables;
				using (IDataReader reader = select.ExecuteReader())
					while (reader.Read())
						names.Add(reader.GetString(0));
			}

			return names;
		}

		/// <summary>Obtains a list of system-defined + user-defined views.</summary>
		public List<string> GetViewNames()
		{
			List<string> names = new List<string>();
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand select = adapter.createCommand())
			{
				select.CommandText = Scripter.selectViews;
				using (IDataReader reader = select.ExecuteReader())
					while (reader.Read())
						names.Add(reader.GetString(0));
			}

			return names;
		}

		/// <summary>
		/// <para>Obtains a list of columns of the specified <paramref name="tableName"/> -
		/// the list is always ordered by the column position.</para>
		/// <para>If the table is not found, the method returns <b>null</b> and sets
		/// the <paramref name="type"/> to <see cref="EntityType.Unknown"/>.</para>
		/// </summary>
		/// <param name="tableName">The name of the table to read the columns from.</param>
		/// <param name="type">Type of the entity. The argument is by reference.</param>
		/// <param name="useCache">By default, if the schema is not in the cache, all the columns from all tables in schema are read.
		/// This is optimal value in case where many tables are read for schema analysis.
		/// Then results are cached. If once the schema is cached, correct result is returned directly from cache.</param>
		public List<TableColumn> GetColumns(string tableName, out EntityType type, CacheUsage useCache = CacheUsage.FillCacheIfNeeded)
		{
			// FillCacheIfNeeded loads every table's columns first, so the lookup below sees the
			// whole schema.
			if (useCache == CacheUsage.FillCacheIfNeeded)
				ensureAllColumnsCached();
			// With no cache, only this table is queried; the cache is left untouched either way.
			if (useCache == CacheUsage.SkipCache || columns == null)
			{
				var cols = readColumnsInTable(tableName, out type);
				// An empty result is reported as null so callers see a missing table the same way
				// on both paths.
				if (cols.Count > 0)
					return cols;
				return null;
			}
			if (columns.TryGetValue(tableName, out Tuple<EntityType, List<TableColumn>> readCols))
			{
				type = readCols.Item1;
				// Returns a copy so callers can reorder or edit the list without corrupting the
				// cached entry.
				return new List<TableColumn>(readCols.Item2);
			}

			// Reached when the cache is filled but has no entry for the table.
			type = EntityType.Unknown;
			return null;
		}

		/// <summary>
		/// Obtains a list of foreign keys which are defined on the declarative level.
		/// </summary>
		/// <param name="tableName">The name of the table to read the FKs from.</param>
		public List<TableForeignKey> GetForeignKeys(string tableName)
		{
			// Fills fkNaturals on demand; the lookup below relies on it being non-null afterwards.
			this.ensureNaturalFKs();

			if (!fkNaturals.TryGetValue(tableName, out var foreignKeys))
				return emptyFKList;

			return foreignKeys;
		}

		/// <summary>Obtains a list of all the natural foreign keys.</summary>
		internal List<TableForeignKey> GetAllNaturalForeignKeys()
		{
			this.ensureNaturalFKs();
			return fkNaturals.SelectMany(m => m.Value).ToList();
		}

		/// <summary>Obtains a list of table names from cache.</summary>
		public List<string> GetCachedTableNames()
		{
			// Fills the column cache so the key set covers all tables, not just those already
			// read.
			ensureAllColumnsCached();
			return columns.Keys.ToList();
		}

		protected DataSchema _cache;

		internal DataSchema Cache(int timeout = 30)
		{
			// Built once and reused until ClearCache resets it; the timeout only applies on the
			// first build.
			return _cache ?? (_cache = CreateCache(timeout));
		}

		/// <summary>
		/// Cache schema (header, indices, foreign keys, partitions - no triggers).
		/// If the schema is observed already, the method does not read.
		/// </summary>
		private DataSchema CreateCache(int timeout)
		{
			var ret = new DataSchema();

			ensureAllColumnsCached(timeout);

			// Keys are copied up front so building headers cannot disturb enumeration of the
			// dictionary.
			string[] tableNames = columns.Keys.ToArray();

			foreach (string tn in tableNames)
				ret.AddOrUpdate(buildTableHeaderFromColumnsAndIndices(tn));

			// Close the add - prepare for potential compare
			ret.schemaReadComplete();

			return ret;
		}

		/// <summary>
		/// Replaces the cache with the given headers without reading the database and without
		/// calling schemaReadComplete, unlike CreateCache.
		/// </summary>
		public void CreateCacheFrom(IEnumerable<TableHeader> schema)
		{
			_cache = new DataSchema();
			foreach (TableHeader t in schema)
				_cache.AddOrUpdate(t);
		}

		/// <summary>
		/// Every cache is reset together so no partially stale schema survives; overrides should
		/// call this.
		/// </summary>
		public virtual void ClearCache()
		{
			columns = null;
			indices = null;
			fkNaturals = null;
			rawTriggers = null;
			partitions = null;
			_cache = null;
		}

		/// <summary>Requests columns for a table.</summary>
		/// <param name="tableName">Table name.</param>
		/// <param name="canFillCache">
		/// If true, the cache is filled with information on all tables if the method must recreate the cache.
		/// Otherwise, the columns for the requested table are selected individually.<br/>
		/// This affects only performance of an operation, not the returned result.<br/>
		/// Use true when you are sure that you will be restructuring many tables. Do not use true (default) when working with one table.
		/// </param>
		public List<TableColumn> getTableColumns(string tableName, bool canFillCache = false)
		{
			// Discarding the type means a missing table is seen only as a null result.
			return GetColumns(tableName, out _, canFillCache ? CacheUsage.FillCacheIfNeeded : CacheUsage.GetFromCacheOrSelectOne);
		}

		public enum CacheUsage
		{
			/// <summary>Disables the use of cache, forcing a query to be executed. Not affecting the cache at all.</summary>
			SkipCache,
			/// <summary>Returns data from the cache or an empty result.
			/// If the schema cache is not filled, only the requested object is retrieved instead of selecting all.</summary>
			GetFromCacheOrSelectOne,
			/// <summary>Returns data from the cache or an empty result. Fills the schema cache first.</summary>
			FillCacheIfNeeded
		}

		/// <summary>
		/// True as soon as the query yields one row; the remaining rows are not read.
		/// </summary>
		protected bool rowExists(string query)
		{
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand select = adapter.createCommand())
			{
				select.CommandText = query;
				using (IDataReader reader = select.ExecuteReader())
					while (reader.Read())
						return true;
				return false;
			}
		}

		/// <summary>
		/// Returns all the routines and the code that produces them indexed by their names.
		/// </summary>
		/// <param name="dbmsVersion">Version of the dbms to understand what things to read.</param> 
		public abstract IEnumerable<NonTableEntity> GetRoutines(Version dbmsVersion);

		protected abstract List<Trigger> GetForeignKeysInTriggersForReferencedTables(string tableName);

		protected SchemaReaderBase(Func<DbAdapterBase> getAdapter, SqlScripterBase scripter)
		{
			this.adapterSupplier = getAdapter;
			this.Scripter = scripter;
		}
	}
}
