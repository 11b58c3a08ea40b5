/*
 * Reads MySQL schema metadata (columns, indexes, partitions, triggers, routines) and caches it per
 * reader instance. It also rebuilds foreign keys that are implemented as triggers rather than
 * natively. Whole-schema loads fill cached dictionaries on first use, and per-table requests look
 * entries up by table name. Foreign keys hidden in triggers are found by scanning each trigger's
 * declaration for an "IF 1 = EXISTS (SELECT 1 FROM …" block followed by a SIGNAL SQLSTATE '45000'
 * text. The raw trigger list must be loaded through GetTriggers before ensureFkTriggers parses it,
 * and ClearCache drops the parsed result.
 */
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JALMEFEN.DbServices.Points.MySql.NativeMetadata
{
    public class MySqlSchemaReader: SchemaReaderBase
    {
        /// <summary>
        /// 10 * 60 = 600, used as the command timeout in seconds for every schema query here.
        /// </summary>
        public const int SchemaReaderTimeout = 10 * 60;

        public MySqlSchemaReader(Func<DbAdapterBase> getAdapter, MySqlScripter scripter) : base(getAdapter, scripter)
        {
        }

        /// <summary>
        /// Returns true only when this call loaded the columns. It returns false when they were
        /// already cached, and the timeout argument is not passed on.
        /// </summary>
        protected override bool ensureAllColumnsCached(int timeout = 30)
        {
            if (columns != null)
            {
                return false;
            }
            columns = ColumnReader.LoadColumns(adapterSupplier);
            return true;
        }

        public override List<TableIndex> GetIndices(string tableName, SchemaReaderBase.CacheUsage useCache = CacheUsage.FillCacheIfNeeded)
        {
            // In FillCacheIfNeeded mode every index in the schema is loaded once. A table with no
            // entry gets a new empty list.
            if (useCache == CacheUsage.FillCacheIfNeeded)
            {
                if (indices == null)
                    indices = IndexReader.LoadIndexes(adapterSupplier);
                if (!indices.TryGetValue(tableName, out var result))
                    return new List<TableIndex>();

                return result;
            }
            // Any other cache mode queries the indexes of this one table on every call, bypassing
            // the cache.
            return IndexReader.LoadForTable(adapterSupplier, tableName, Scripter as MySqlScripter);
        }

        private PartitionReader _partitionReader = new PartitionReader();
        public override List<TablePartition> GetPartitions(string tableName, SchemaReaderBase.CacheUsage useCache = CacheUsage.FillCacheIfNeeded)
        {
            // Mirrors GetIndices: a cached schema-wide partition map, or a fresh per-table query
            // in other modes.
            if (useCache == CacheUsage.FillCacheIfNeeded)
            {
                if (partitions == null)
                    partitions = _partitionReader.Load(adapterSupplier, this.Scripter);

                if (!partitions.TryGetValue(tableName, out var result))
                    return new List<TablePartition>();

                return result;
            }
            return _partitionReader.LoadForTable(adapterSupplier, tableName, this.Scripter);
        }

        protected override void ensureNaturalFKs()
        {
            if (fkNaturals == null)
                fkNaturals = FkNaturalReader.Load(adapterSupplier);
        }

		/// <summary>
		/// Flattens the cached natural foreign keys of all tables into one new list, loading them
		/// first if needed.
		/// </summary>
		public List<TableForeignKey> getNaturalForeignKeys()
        {
            if (fkNaturals == null)
                fkNaturals = FkNaturalReader.Load(adapterSupplier);

            List<TableForeignKey> result = new List<TableForeignKey>();
            foreach (var foreignKeys in fkNaturals.Values)
                result.AddRange(foreignKeys);
            return result;
        }

        /// <summary>
        /// Foreign keys parsed from trigger bodies, keyed case-insensitively by the referring
        /// table. Null means not yet parsed.
        /// </summary>
        MultiMap<string, TableForeignKey> parsedFks;

        object triggersReadLock = new object();
        private void ensureFkTriggers()
        {
            // Double-checked locking ensures the triggers are parsed at most once even with
            // concurrent callers. It relies on rawTriggers having been loaded by GetTriggers
            // first.
            if (parsedFks == null)
            {
                lock (triggersReadLock)
                {
                    if (parsedFks == null)
                        parsedFks = parseFksFromTriggers(rawTriggers);
                }
            }
        }

        public override IEnumerable<TableForeignKey> GetOrphanedFks()
        {
            var orphanedFks = new List<TableForeignKey>();
            GetTriggers();
            ensureFkTriggers();
            // An FK counts as orphaned when either its parent or its referenced table cannot be
            // found in the table cache.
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
                rawTriggers = TriggerReader.Load(adapterSupplier);
            return rawTriggers;
        }

        protected override TableHeader buildTableHeaderFromColumnsAndIndices(string tableName)
        {
            var columns = GetColumns(tableName, out var entityType);
            // A null column list means the table does not exist, and null is returned instead of a
            // header.
            if (columns == null)
                return null;

            TableHeader result = new TableHeader(tableName, entityType == EntityType.View);
            result.Columns.AddRange(columns);
            result.Indices.AddRange(GetIndices(tableName));
            // Foreign keys and triggers are gathered only when OmitTriggersAndFks is off. Both
            // native and trigger-based keys go into the same ForeignKeys list.
            if (!OmitTriggersAndFks)
            {
                result.ForeignKeys.AddRange(GetForeignKeys(tableName));
                result.ForeignKeys.AddRange(GetForeignKeysInTriggers(tableName, out var otherTriggers));
                result.NativeTriggers = otherTriggers;
                result.ReferencedFkTriggers = GetForeignKeysInTriggersForReferencedTables(tableName);
            }
            result.Partitions.AddRange(GetPartitions(tableName));
            return result;
        }

        public override IEnumerable<TableForeignKey> GetForeignKeysInTriggers(string tableName, out List<Trigger> otherTriggers)
        {
            GetTriggers();
            // Always returns a new empty list in otherTriggers. The result holds the trigger-based
            // keys where this table is the referring one.
            otherTriggers = new List<Trigger>();
            ensureFkTriggers();

            return parsedFks.TryGetValueOrEmptyEnumerable(tableName);
        }

        protected override List<Trigger> GetForeignKeysInTriggersForReferencedTables(string tableName)
        {
            GetTriggers();
            var fkTriggers = new List<Trigger>();
            // Takes triggers defined on this table, compared case-insensitively, that look like FK
            // triggers and whose names do not start with "Usr".
            foreach (var t in rawTriggers.Where(t => t.RelatedTable.Equals(tableName, StringComparison.OrdinalIgnoreCase)))
            {
                if(IsFkTrigger(t) && !t.Name.StartsWith("Usr", StringComparison.OrdinalIgnoreCase))
                    fkTriggers.Add(t);
            }

            return fkTriggers;
        }

        private bool IsFkTrigger(Trigger trigger)
        {
            // An FK trigger here is a DELETE trigger whose declaration contains both marker
            // strings, matched case-sensitively.
            return trigger.TriggeredBy == TriggeringAction.Delete && trigger.Declaration.Contains(SignalPart) && trigger.Declaration.Contains(ExistsPart);
        }

        private MultiMap<string, TableForeignKey> parseFksFromTriggers(List<Trigger> rawTriggers)
        {
            MultiMap<string, TableForeignKey> result = new MultiMap<string, TableForeignKey>(StringComparer.OrdinalIgnoreCase);
            foreach (var trigger in rawTriggers)
            {
                string tableReferred = trigger.RelatedTable;
                string triggerScript = trigger.Declaration;
                int scanStart = 0;
                while (true)
                {
                    // The markers are searched case-insensitively from scanStart. The loop stops
                    // when either marker is missing or the SIGNAL text comes before the EXISTS
                    // text.
                    int idxExists = triggerScript.IndexOfCi(ExistsPart, scanStart, 0);
                    int idxSignal = triggerScript.IndexOfCi(SignalPart, scanStart, 0);
                    if(idxSignal < 0 || idxSignal < idxExists || idxExists < 0)
                        break;
                    // Moves the scan past the start of this SIGNAL match, so the next pass finds
                    // the next EXISTS/SIGNAL pair in the same trigger.
                    scanStart = idxSignal + ExistsPart.Length;
                    int tableReferringStart = idxSignal + SignalPart.Length;
                    // The referring table is the first backtick-quoted name after the SIGNAL
                    // message opening. If no such name follows, InvalidOperationException is
                    // thrown.
                    int tableReferringNameStart = triggerScript.IndexOf('`', tableReferringStart);
                    int tableReferringNameEnd = triggerScript.IndexOf('`', tableReferringNameStart + 1);
                    if (tableReferringNameStart < tableReferringStart || tableReferringNameEnd <= tableReferringNameStart)
                        throw new InvalidOperationException("Trigger parse failed, table not found");
                    string tableReferring = triggerScript.Substring(tableReferringNameStart + 1, tableReferringNameEnd - tableReferringNameStart - 1);
                    // Names are numbered per referring table. A second trigger-based key for
                    // Orders becomes "Orders_2".
                    int existingCount = result.TryGetValueOrEmptyEnumerable(tableReferring).Count();
                    // The referenced table is the table the trigger is defined on, and the trigger
                    // name is kept as the backing trigger.
                    TableForeignKey fk = new TableForeignKey(string.Format("{0}_{1}", tableReferring, existingCount + 1), trigger.Name) {ParentTable = tableReferring, ReferencedTable = tableReferred};
                    result.Add(tableReferring, fk);
                    parseFkTrigger(trigger, idxExists, fk);
                }
            }
            return result;
        }

        private void parseFkTrigger(Trigger trigger, int idxExists, TableForeignKey fk)
        {
            try
            {
                string triggerScript = trigger.Declaration;
                var fkImplementation = TableForeignKey.Implementation.NativeFk;
                // UPDATE triggers add the ReferredHasDeletedColumn flag on top of NativeFk.
                if(trigger.TriggeredBy.Value == TriggeringAction.Update)
                    fkImplementation |= TableForeignKey.Implementation.ReferredHasDeletedColumn;

                // 6 skips "WHERE" and the following space. The conditions run up to the next ")
                // THEN".
                int scanStart = 6 + triggerScript.IndexOfCi("WHERE", idxExists, 0);
                int scanLimit = triggerScript.IndexOfCi(") THEN", scanStart, 0);
                // Conditions are split on " and " or " AND " only, so other casings or spacing
                // stay inside one condition.
                var whereConditions = triggerScript.Substring(scanStart, scanLimit - scanStart).Split(new[]{" and ", " AND "}, StringSplitOptions.RemoveEmptyEntries);
                bool hasUpdatedRow = false;
                bool hasDeletedColumn = false;
                bool hasCompanyColumn = false;
                foreach (var condition in whereConditions)
                {
                    // 3 skips "t.`". The parent column name runs to the next backtick.
                    int colNameStart = 3 + condition.IndexOf("t.`", StringComparison.Ordinal);
                    int colNameEnd = condition.IndexOf('`', colNameStart);
                    string modifiedColumnName = condition.Substring(colNameStart, colNameEnd - colNameStart);
                    // Conditions on the deleted-record column only set hasDeletedColumn and add no
                    // column pair.
                    if (modifiedColumnName.Equals("DeletedDatabaseRecord", StringComparison.OrdinalIgnoreCase) || 
                        modifiedColumnName.Equals("UsrDeletedDatabaseRecord", StringComparison.OrdinalIgnoreCase))
                    {
                        hasDeletedColumn = true;
                        continue;
                    }
                    // Other conditions that mention DeletedDatabaseRecord after position 0 are
                    // skipped entirely.
                    if(condition.IndexOf("DeletedDatabaseRecord", StringComparison.OrdinalIgnoreCase) > 0)
                        continue;

                    if (modifiedColumnName.Equals("CompanyID", StringComparison.OrdinalIgnoreCase))
                        hasCompanyColumn = true;
                    int refColStart = condition.IndexOf("= old.`", StringComparison.Ordinal);
                    bool refColIsInOld = refColStart >= 0;
                    // The referenced column follows "= old.`" (7 characters) or else "= m.`" (5
                    // characters). For example, "t.`OrderID` = old.`ID`" yields the pair (OrderID,
                    // ID).
                    refColStart = refColStart > 0 ? 7 + refColStart : 5 + condition.IndexOf("= m.`", StringComparison.Ordinal);
                    // Any condition without "= old.`" at a positive position marks hasUpdatedRow,
                    // which later adds ReferredHasCompanyMask.
                    hasUpdatedRow |= ((refColStart >= 0) && !refColIsInOld);

                    int refColEnd = condition.IndexOf('`', refColStart);
                    string referredName = condition.Substring(refColStart, refColEnd - refColStart);
                    fk.Columns.Add(Tuple.Create<string, string>(modifiedColumnName, referredName));
                }

                // Creation is forced when no deleted-record condition was found but the parent
                // table has a column named exactly "DeletedDatabaseRecord".
                fk.CreateShouldBeForced = !hasDeletedColumn && getTableColumns(fk.ParentTable).Any(c => c.Name == "DeletedDatabaseRecord");
                if(hasUpdatedRow)
                    fkImplementation |= TableForeignKey.Implementation.ReferredHasCompanyMask;
                // Parent-side flags are taken from hasCompanyColumn and hasDeletedColumn only when
                // the accumulated value equals None.
                if (fkImplementation == TableForeignKey.Implementation.None)
                {
                    if (hasCompanyColumn)
                        fkImplementation = TableForeignKey.Implementation.ParentHasCompanyMask;
                    if (hasDeletedColumn)
                        fkImplementation |= TableForeignKey.Implementation.ParentHasDeletedColumn;
                }
                fk.implementation = fkImplementation;
            }
            catch (Exception e)
            {
                // Any parse failure is rethrown with the trigger name and parent table, keeping
                // the original as inner exception.
                throw new Exception($"Parsing trigger {fk.backingTriggerName} in table {fk.ParentTable} caused an error: {e.Message}", e);
            }
        }

        protected override List<TableColumn> readColumnsInTable(string tableName, out EntityType type)
        {
            return ColumnReader.LoadColumns(adapterSupplier, tableName, out type);
        }

        public override TableColumn ReadSingleColumn(string tableName, string columnName)
        {
            return ColumnReader.LoadSingleColumn(adapterSupplier, tableName, columnName);
        }

        public List<string> getTriggerNamesThatImplementFKs()
        {
            if (rawTriggers == null)
                rawTriggers = TriggerReader.Load(adapterSupplier);

            // Selects triggers of any event whose declaration contains the SIGNAL text, matched
            // case-sensitively. Unlike IsFkTrigger, the EXISTS marker is not required.
            return rawTriggers.Where(trigger => trigger.Declaration.Contains("SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT"))
                .Select(trigger => trigger.Name)
                .ToList();
        }

        public override bool TableExists(string tableName)
        {
            // Engine IS NOT NULL keeps base tables and excludes views, which
            // information_schema.tables lists with a NULL engine.
            return rowExists("SELECT TABLE_NAME FROM information_schema.tables WHERE table_schema = DATABASE() AND `Engine` IS NOT NULL AND `TABLE_NAME` = " + Scripter.quoteLiteral(tableName));
        }

        public override bool ViewExists(string tableName)
        {
            return rowExists("SELECT TABLE_NAME FROM information_schema.views WHERE table_schema = DATABASE() AND `TABLE_NAME` = " + Scripter.quoteLiteral(tableName));
        }

        public override IEnumerable<NonTableEntity> GetRoutines(Version dbmsVersion)
        {
            return RoutinesReader.GetRoutines(adapterSupplier, dbmsVersion);
        }

        public override void ClearCache()
        {
            // The parsed trigger FKs are dropped here because this class owns them. The base clear
            // runs afterwards.
            parsedFks = null;
            base.ClearCache();
        }

        /// <summary>
        /// Both markers must match the text that generated FK triggers contain verbatim, apart from
        /// letter case where IndexOfCi is used.
        /// </summary>
        private const string SignalPart = ") THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '";
        private const string ExistsPart = "IF 1 = EXISTS (SELECT 1 FROM ";
    }

    /// <summary>
    /// Supplies MySQL partition queries to the base reader. Rows with a null partition name, that
    /// is unpartitioned tables, are excluded, and rows are ordered by table and then partition.
    /// </summary>
    public sealed class PartitionReader : PartitionReaderBase
    {
        protected override string Query { get; } = 
@"select TABLE_NAME, PARTITION_NAME from INFORMATION_SCHEMA.PARTITIONS where " + 
@" TABLE_SCHEMA = database() and PARTITION_NAME is not null order by TABLE_NAME, PARTITION_NAME";

		/// <summary>
		/// Contains a '{0}' placeholder for the table name inside a quoted literal.
		/// </summary>
		protected override string QueryForTable { get; } =
@"select TABLE_NAME, PARTITION_NAME from INFORMATION_SCHEMA.PARTITIONS where " +
@" TABLE_SCHEMA = database() and PARTITION_NAME is not null and TABLE_NAME = '{0}'" +
@"  order by TABLE_NAME, PARTITION_NAME";
	}

    /// <summary>
    /// Loads every trigger of the current database in one query, ordered by table.
    /// </summary>
    public class TriggerReader
    {
        public const string Query = @"SELECT EVENT_OBJECT_TABLE, TRIGGER_NAME, ACTION_TIMING, EVENT_MANIPULATION, ACTION_STATEMENT FROM information_schema.triggers WHERE EVENT_OBJECT_SCHEMA = DATABASE() ORDER BY EVENT_OBJECT_TABLE";
        private static string GetTableName(IDataReader dr)
        {
            return dr.GetString(0);
        }

        public static List<Trigger> Load(Func<DbAdapterBase> adapterSupplier)
        {
            var triggers = new List<Trigger>();
            using (var a = adapterSupplier())
            using (var cmd = a.createCommand())
            {
                cmd.CommandTimeout = MySqlSchemaReader.SchemaReaderTimeout;
                cmd.CommandText = Query;
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // EVENT_MANIPULATION (column 3) is parsed case-insensitively into
                        // TriggeringAction. An unrecognised value aborts the whole load with
                        // InvalidOperationException.
                        if (Enum.TryParse(dr.GetString(3), true, out TriggeringAction triggeredBy))
                            triggers.Add(new Trigger(dr.GetString(1), SqlDialect.MySql, triggeredBy, GetTableName(dr), dr.GetString(4)));
                        else
                            throw new InvalidOperationException("Mysql return trigger with unknown event type");
                    }
                }
            }
            return triggers;
        }

    }
}
