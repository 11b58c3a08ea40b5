using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Points.MsSql.NativeMetadata
{
	/// <summary>
	/// Reads the schema of a SQL Server database from the sys catalog views, limited to one schema
	/// (dbo by default). Foreign keys come both from declared constraints and from the triggers
	/// MsSqlScripter creates for them.
	/// </summary>
	public class MsSqlSchemaReader : SchemaReaderBase
	{
		/// <summary>
		/// Command timeout in seconds for every metadata query here, 10 * 60 = 600 seconds.
		/// </summary>
		public const int SchemaReaderTimeout = 10 * 60;

		private readonly string schemaName;
		private readonly PartitionReader _partitionReader;

		public MsSqlSchemaReader(Func<DbAdapterBase> getAdapter, MsSqlScripter scripter, string schemaName = PointMsSqlServer.DefaultSchemaName) : base(getAdapter, scripter)
		{
			this.schemaName = schemaName;
			_partitionReader = new PartitionReader(schemaName);
		}

		/// <summary>
		/// Returns true only when this call loaded the columns.
		/// </summary>
		protected override bool ensureAllColumnsCached(int timeout = 30)
		{
			if (columns != null)
				return false;
			columns = ColumnReader.LoadColumns(adapterSupplier, schemaName);
			return true;
		}

		/// <summary>
		/// With FillCacheIfNeeded all indexes are loaded once and reused; any other mode queries
		/// just this table and leaves the cache untouched.
		/// </summary>
		public override List<TableIndex> GetIndices(string tableName, CacheUsage useCache = CacheUsage.FillCacheIfNeeded)
		{
			if (useCache == CacheUsage.FillCacheIfNeeded)
			{
				if (indices == null)
					indices = IndexReader.LoadIndexes(adapterSupplier, schemaName);
				if (!indices.TryGetValue(tableName, out var result))
					return new List<TableIndex>();
				return result;
			}
			return IndexReader.LoadForTable(adapterSupplier, schemaName, tableName);
		}

		public override List<TablePartition> GetPartitions(string tableName, CacheUsage useCache = CacheUsage.FillCacheIfNeeded)
		{
			if (useCache == CacheUsage.FillCacheIfNeeded)
			{
				if (partitions == null)
					partitions = _partitionReader.Load(adapterSupplier, Scripter);
				if (!partitions.TryGetValue(tableName, out var result))
					return new List<TablePartition>();
				return result;
			}
			return _partitionReader.LoadForTable(adapterSupplier, tableName, Scripter);
		}

		protected override void ensureNaturalFKs()
		{
			if (fkNaturals == null)
				fkNaturals = FkNaturalReader.Load(adapterSupplier, schemaName);
		}

		private MultiMap<string, TableForeignKey> parsedFks;
		private readonly object triggersReadLock = new object();

		/// <summary>
		/// Double-checked lock so the trigger text is parsed once even when several threads ask at
		/// the same time; rawTriggers must already be loaded.
		/// </summary>
		private void ensureFkTriggers()
		{
			if (parsedFks == null)
			{
				lock (triggersReadLock)
				{
					if (parsedFks == null)
						parsedFks = parseFksFromTriggers(rawTriggers);
				}
			}
		}

		/// <summary>
		/// Each FK trigger holds one key, named "&lt;parent&gt;_&lt;n&gt;" where n counts the keys
		/// already found for that parent table.
		/// </summary>
		private MultiMap<string, TableForeignKey> parseFksFromTriggers(List<Trigger> triggers)
		{
			MultiMap<string, TableForeignKey> result = new MultiMap<string, TableForeignKey>(StringComparer.OrdinalIgnoreCase);
			foreach (Trigger trigger in triggers.Where(FkTriggerParser.IsFkTrigger))
			{
				string parentTable = FkTriggerParser.GetParentTable(trigger);
				int existingCount = result.TryGetValueOrEmptyEnumerable(parentTable).Count();
				TableForeignKey fk = FkTriggerParser.Parse(trigger, $"{parentTable}_{existingCount + 1}", t => getTableColumns(t));
				result.Add(parentTable, fk);
			}
			return result;
		}

		/// <summary>
		/// Returns trigger-based foreign keys whose parent or referenced table is absent from the
		/// table cache.
		/// </summary>
		public override IEnumerable<TableForeignKey> GetOrphanedFks()
		{
			List<TableForeignKey> orphanedFks = new List<TableForeignKey>();
			GetTriggers();
			ensureFkTriggers();
			foreach (TableForeignKey fk in parsedFks.Values.SelectMany(k => k))
			{
				if (Cache().GetTable(fk.ParentTable) == null || Cache().GetTable(fk.ReferencedTable) == null)
					orphanedFks.Add(fk);
			}
			return orphanedFks;
		}

		internal override IEnumerable<Trigger> GetTriggers()
		{
			if (rawTriggers == null)
				rawTriggers = TriggerReader.Load(adapterSupplier, schemaName);
			return rawTriggers;
		}

		protected override TableHeader buildTableHeaderFromColumnsAndIndices(string tableName)
		{
			List<TableColumn> tableColumns = GetColumns(tableName, out EntityType entityType);
			if (tableColumns == null)
				return null;

			TableHeader result = new TableHeader(tableName, entityType == EntityType.View);
			result.Columns.AddRange(tableColumns);
			result.Indices.AddRange(GetIndices(tableName));
			if (!OmitTriggersAndFks)
			{
				result.ForeignKeys.AddRange(GetForeignKeys(tableName));
				result.ForeignKeys.AddRange(GetForeignKeysInTriggers(tableName, out List<Trigger> otherTriggers));
				result.NativeTriggers = otherTriggers;
				result.ReferencedFkTriggers = GetForeignKeysInTriggersForReferencedTables(tableName);
			}
			result.Partitions.AddRange(GetPartitions(tableName));
			return result;
		}

		/// <summary>
		/// otherTriggers gets the triggers on this table that do not implement a foreign key; the
		/// keeper renames and recreates them with the table, and CmdSwitchConstraintsOnTable
		/// switches them.
		/// </summary>
		public override IEnumerable<TableForeignKey> GetForeignKeysInTriggers(string tableName, out List<Trigger> otherTriggers)
		{
			GetTriggers();
			otherTriggers = rawTriggers.Where(t => t.RelatedTable.Equals(tableName, StringComparison.OrdinalIgnoreCase) && !FkTriggerParser.IsFkTrigger(t)).ToList();
			ensureFkTriggers();
			return parsedFks.TryGetValueOrEmptyEnumerable(tableName);
		}

		/// <summary>
		/// Lists the FK triggers defined on this table as the referenced one, leaving out those
		/// whose names start with "Usr".
		/// </summary>
		protected override List<Trigger> GetForeignKeysInTriggersForReferencedTables(string tableName)
		{
			GetTriggers();
			return rawTriggers.Where(t => t.RelatedTable.Equals(tableName, StringComparison.OrdinalIgnoreCase)
				&& FkTriggerParser.IsFkTrigger(t)
				&& !t.Name.StartsWith("Usr", StringComparison.OrdinalIgnoreCase)).ToList();
		}

		protected override List<TableColumn> readColumnsInTable(string tableName, out EntityType type)
		{
			return ColumnReader.LoadColumns(adapterSupplier, schemaName, tableName, out type);
		}

		public override TableColumn ReadSingleColumn(string tableName, string columnName)
		{
			return ColumnReader.LoadSingleColumn(adapterSupplier, schemaName, tableName, columnName);
		}

		public override bool TableExists(string tableName)
		{
			return objectExists("SELECT 1 FROM sys.tables WHERE name = @name AND schema_id = SCHEMA_ID(@schema)", tableName);
		}

		public override bool ViewExists(string tableName)
		{
			return objectExists("SELECT 1 FROM sys.views WHERE name = @name AND schema_id = SCHEMA_ID(@schema)", tableName);
		}

		private bool objectExists(string query, string name)
		{
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand cmd = adapter.createCommand())
			{
				cmd.CommandText = query;
				adapter.AddParameter(cmd, "@name", name);
				adapter.AddParameter(cmd, "@schema", schemaName);
				object value = cmd.ExecuteScalar();
				return value != null && value != DBNull.Value;
			}
		}

		public override IEnumerable<NonTableEntity> GetRoutines(Version dbmsVersion)
		{
			return RoutinesReader.GetRoutines(adapterSupplier, schemaName);
		}

		public override void ClearCache()
		{
			// The parsed trigger keys are owned here, so they are reset along with the base caches.
			parsedFks = null;
			base.ClearCache();
		}
	}
}
