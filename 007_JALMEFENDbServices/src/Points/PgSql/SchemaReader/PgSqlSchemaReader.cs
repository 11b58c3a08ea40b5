/*
 * Reads PostgreSQL schema metadata by delegating catalog queries to the readers in this namespace,
 * and caches what they return. Indexes, partitions, native foreign keys, triggers and columns are
 * each loaded for the whole schema on first request and then reused, unless the caller asks to
 * skip the cache. Foreign keys encoded in trigger bodies are parsed from the cached trigger list
 * into a per-table map, built under a lock on first use. buildTableHeaderFromColumnsAndIndices
 * combines columns, indexes, foreign keys, triggers and partitions into one TableHeader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Points.PgSql.SchemaReader
{
	
	public class PgSqlSchemaReader : SchemaReaderBase
	{
		public PgSqlSchemaReader(Func<DbAdapterBase> getAdapter, SqlScripterBase scripter) : base(getAdapter, scripter)
		{
		}

		/// <summary>
		/// Command timeout, in seconds, that the readers in this namespace set on their catalog
		/// queries.
		/// </summary>
		public const int SchemaReaderTimeout = 600;	//seconds
		
		/// <summary>
		/// With CacheUsage.SkipCache a fresh per-table query runs. Otherwise every index is loaded once,
		/// and an unknown table gives an empty list.
		/// </summary>
		public override List<TableIndex> GetIndices(string tableName, CacheUsage useCache = CacheUsage.FillCacheIfNeeded)
		{
			if (useCache == CacheUsage.SkipCache)
			{
				return IndexReader.LoadForTable(adapterSupplier, tableName, Scripter as PgSqlScripter);
			}

			if (indices == null)
			{
				indices = IndexReader.LoadIndexes(adapterSupplier);
			}
			if (!indices.TryGetValue(tableName, out var retval))
			{
				return new List<TableIndex>();
			}
			return retval;
		}

		private readonly PartitionReader _partitionReader = new PartitionReader();
		
		public override List<TablePartition> GetPartitions(string tableName, CacheUsage useCache = CacheUsage.FillCacheIfNeeded)
		{
			if (useCache == CacheUsage.SkipCache)
			{
				return _partitionReader.LoadForTable(adapterSupplier, tableName, Scripter);
			}

			if (partitions == null)
			{
				partitions = _partitionReader.Load(adapterSupplier, Scripter);
			}

			// A table with no partitions is absent from the map, so an empty list is returned
			// instead of null.
			if (!partitions.TryGetValue(tableName, out var result))
			{
				return new List<TablePartition>();
			}

			return result;
		}

		protected override void ensureNaturalFKs()
		{
			if (fkNaturals == null)
			{
				// in MySQL, native FKs are currently hard coded using single column FKs, this is not the case of Postgre
				fkNaturals = FkNaturalReader.Load(adapterSupplier);
			}
		}

		private readonly object triggersReadLock = new object();
		/// <summary>
		/// Foreign keys parsed from trigger bodies, keyed by parent table. ensureFkTriggers fills
		/// this once.
		/// </summary>
		private MultiMap<string, TableForeignKey> parsedFks;
		
		public override IEnumerable<TableForeignKey> GetForeignKeysInTriggers(string tableName, out List<Trigger> otherTriggers)
		{
			// Loads rawTriggers first, because ensureFkTriggers parses that list.
			GetTriggers();
			// The out list is always new and empty here.
			otherTriggers = new List<Trigger>();

			ensureFkTriggers();

			return parsedFks.TryGetValueOrEmptyEnumerable(tableName);
		}



		private void ensureFkTriggers()
		{
			// The value is checked again inside the lock, so two threads racing on first use parse
			// the triggers only once.
			if (parsedFks == null)
			{
				lock (triggersReadLock)
				{
					if (parsedFks == null)
					{
						parsedFks = parseFksFromTriggers(rawTriggers);
					}
				}
			}
		}

		private MultiMap<string, TableForeignKey> parseFksFromTriggers(List<Trigger> triggers)
		{
			// The scan looks for an EXISTS check followed by a SIGNAL whose message text names the
			// parent table in backticks.
			const string foundMarker = ") THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '";
			const string existsMarker = "IF 1 = EXISTS (SELECT 1 FROM ";
			var result = new MultiMap<string, TableForeignKey>(StringComparer.OrdinalIgnoreCase);

			foreach (var trigger in triggers)
			{
				string referencedTable = trigger.RelatedTable;
				string body = trigger.Declaration;

				int pos = 0;

				while (true)
				{
					var idxExists = body.IndexOfCi(existsMarker, pos);
					var idxFound = body.IndexOfCi(foundMarker, pos);
					// The scan stops when no SIGNAL remains, when no EXISTS remains, or when the
					// next SIGNAL comes before the next EXISTS.
					if (idxFound < 0 || idxFound < idxExists || idxExists < 0)
					{
						break;
					}
					pos = idxFound + existsMarker.Length;

					int idxTable = idxFound + foundMarker.Length;
					var predTableStart = body.IndexOf('`', idxTable);
					var predTableEnd = body.IndexOf('`', predTableStart + 1);
					if (predTableStart < idxTable || predTableEnd <= predTableStart)
					{
						throw new InvalidOperationException("Trigger parse failed, table not found");
					}
					// The text between the first pair of backticks after the message start is the
					// parent table.
					string parentTable = body.Substring(predTableStart+1, predTableEnd - predTableStart - 1);

					// Keys are numbered per parent table: if Orders already holds one parsed key,
					// the new one is named Orders_2.
					int existingCount = result.TryGetValueOrEmptyEnumerable(parentTable).Count();
					var fk = new TableForeignKey($"{parentTable}_{existingCount + 1}", trigger.Name) { ParentTable = parentTable, ReferencedTable = referencedTable };
					result.Add(parentTable, fk);

					// Column pairs and implementation flags come from the WHERE clause that
					// follows this EXISTS.
					parseFkTrigger(trigger, idxExists, fk);
				}
			}

			return result;
		}

		private static void parseFkTrigger(Trigger trigger, int idxExists, TableForeignKey fk)
		{
			try
			{
				var triggerDeclaration = trigger.Declaration;

				var provenImpl = TableForeignKey.Implementation.NativeFk;
				// An Update trigger adds ReferredHasDeletedColumn to NativeFk.
				if (trigger.TriggeredBy.HasValue && trigger.TriggeredBy.Value == TriggeringAction.Update)
				{
					provenImpl |= TableForeignKey.Implementation.ReferredHasDeletedColumn;	//PG must look for DeletedDatabaseRecord in order to ensure that parents merge correctly.
				}
				// The condition text runs from just after the first WHERE past the EXISTS up to
				// the next ") THEN". It is split on a lowercase or uppercase AND.
				int idxStart = triggerDeclaration.IndexOfCi("WHERE", idxExists) + "WHERE ".Length;
				int idxEnd = triggerDeclaration.IndexOfCi(") THEN", idxStart);

				string[] columnComparisons =
					triggerDeclaration.Substring(idxStart, idxEnd - idxStart)
					                  .Split(new[] { " and ", " AND " }, StringSplitOptions.RemoveEmptyEntries);

				bool hasOldColumn = false;
				bool hasDelDBRecordCondition = false;
				bool foundCompany = false;
				foreach (var condition in columnComparisons)
				{
					// The parent column is the backticked name after t.`; for example,
					// t.`CompanyID` = m.`CompanyID` gives CompanyID.
					int parentColStart = 3 + condition.IndexOf("t.`", StringComparison.Ordinal);
					int parentColEnd = condition.IndexOf('`', parentColStart);
					var primaryColumn = condition.Substring(parentColStart, parentColEnd - parentColStart);
					// A condition on the parent's DeletedDatabaseRecord or
					// UsrDeletedDatabaseRecord column sets a flag and adds no column pair. Any
					// other condition that mentions DeletedDatabaseRecord is dropped.
					if (primaryColumn.Equals("DeletedDatabaseRecord", StringComparison.OrdinalIgnoreCase) ||
					    primaryColumn.Equals("UsrDeletedDatabaseRecord", StringComparison.OrdinalIgnoreCase))
					{
						hasDelDBRecordCondition = true;
					}
					else if (condition.IndexOf("DeletedDatabaseRecord", StringComparison.OrdinalIgnoreCase) > 0)
					{
						// don't propagate DeletedDatabaseRecord condition to TableForeignKey
					}
					else
					{
						if (primaryColumn.Equals("CompanyID", StringComparison.OrdinalIgnoreCase))
						{
							foundCompany = true;
						}

						int refColStart;
						// The referenced column follows "= old.`" when that form is present,
						// otherwise "= m.`". For example, t.`AccountID` = m.`AccountID` adds the
						// pair (AccountID, AccountID).
						int ixOldInNew = condition.IndexOf("= old.`", StringComparison.Ordinal);
						bool isOlNewExpr = ixOldInNew >= 0;
						if (ixOldInNew > 0)
						{
							refColStart = 7  // length of "= old.`"
							           + ixOldInNew;
						}
						else
						{
							refColStart = 5  // length of "= m.`"
							           + condition.IndexOf("= m.`", StringComparison.Ordinal);
						}
						// hasOldColumn becomes true once any kept condition lacks the "= old.`"
						// form.
						hasOldColumn = hasOldColumn || (refColStart >= 0 && !isOlNewExpr);
						int refColEnd = condition.IndexOf('`', refColStart);

						fk.Columns.Add(Tuple.Create(primaryColumn, condition.Substring(refColStart, refColEnd - refColStart)));
					}
				}

				if (hasOldColumn)
				{	//We can find old column only in UPDATE trigger
					provenImpl |= TableForeignKey.Implementation.ReferredHasCompanyMask;
				}

				// Parent-side flags are considered only when neither referred flag was added. A
				// CompanyID column then replaces NativeFk with ParentHasCompanyMask, and a
				// DeletedDatabaseRecord condition adds ParentHasDeletedColumn.
				if (provenImpl == TableForeignKey.Implementation.NativeFk)
				{
					if (foundCompany)
					{
						provenImpl = TableForeignKey.Implementation.ParentHasCompanyMask;
					}
					if (hasDelDBRecordCondition)
					{	
						provenImpl |= TableForeignKey.Implementation.ParentHasDeletedColumn;
					}
				}

				fk.implementation = provenImpl;
			}
			catch (Exception e)
			{
				// Any parse error is rethrown with the trigger and parent table names, and the
				// original is kept as the inner exception.
				throw new Exception("Parsing trigger " + fk.backingTriggerName
				                                       + " in table " + fk.ParentTable
				                                       + " caused an error: " + e.Message, e);
			}
		}

		public override IEnumerable<TableForeignKey> GetOrphanedFks()
		{
			var orphanedFks = new List<TableForeignKey>();
			GetTriggers();
			ensureFkTriggers();

			// A trigger-derived key counts as orphaned when either its parent table or its
			// referenced table is missing from the table cache.
			foreach (var tableFk in parsedFks.Values.SelectMany(k => k))
			{
				if (Cache(30).GetTable(tableFk.ParentTable) == null || Cache(30).GetTable(tableFk.ReferencedTable) == null)
				{
					orphanedFks.Add(tableFk);
				}
			}

			return orphanedFks;
		}

		
		internal override IEnumerable<Trigger> GetTriggers()
		{
			// Triggers are read once and kept in rawTriggers for later calls.
			return rawTriggers ?? (rawTriggers = TriggerReader.Load(adapterSupplier));
		}

		protected override TableHeader buildTableHeaderFromColumnsAndIndices(string tableName)
		{
			// A null column list means the table was not found, so no header is built.
			var columns = GetColumns(tableName, out var type);
			if (columns == null)
			{
				return null;
			}
			//Duplicate code from GetTableHeader
			var th = new TableHeader(tableName, type == EntityType.View);
			th.Columns.AddRange(columns);

			// SNAPSHOT used to preset Identity columns with the value depending on the DBMS (MSSQL: IDENT_CURRENT; MySql: (select AUTO_INCREMENT from information_schema.tables where tbl_name='table')
			// Other DBMSes don't allow to reset the count so it makes no sense to use that
			// CompanyX.CompanyID --> Company.CompanyID
			// there should not be any "X" suffix for tables anymore.
			//chartaccountX.chartaccountID, set the Default attr

			var identityColumn = th.Columns.Where(c => c.Identity).Select(c => c.Name).FirstOrDefault();

			foreach (var col in th.Columns.Where(col => "Company" + col.Name == identityColumn))
			{
				col.Default.Type = DefaultValueType.IdentCurrent;
			}

			// Indices
			th.Indices.AddRange(GetIndices(tableName));

			// Foreign keys and triggers are skipped when OmitTriggersAndFks is set; indexes and
			// partitions are added either way.
			if (!OmitTriggersAndFks)
			{
				//FK specified in CREATE TABLE
				th.ForeignKeys.AddRange(GetForeignKeys(tableName));

				// FK specified in triggers
				th.ForeignKeys.AddRange(GetForeignKeysInTriggers(tableName, out var triggers));
				// The list returned through the out parameter is empty, so NativeTriggers receives
				// an empty list.
				th.NativeTriggers = triggers;
			}

			
			th.Partitions.AddRange(GetPartitions(tableName));
			return th;
		}

		protected override List<TableColumn> readColumnsInTable(string tableName, out EntityType type)
		{
			return ColumnReader.LoadColumns(adapterSupplier, tableName, out type);
		}

		/// <summary>
		/// Returns true only when this call loaded the columns; a later call finds them cached and
		/// returns false.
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

		public override TableColumn ReadSingleColumn(string tableName, string columnName)
		{
			return ColumnReader.LoadSingleColumn(adapterSupplier, tableName, columnName);
		}

		/// <summary>
		/// "BASE TABLE" and "VIEW" are the table_type values that information_schema uses. The name
		/// is lowered in SQL to match the lowercase form of unquoted identifiers, and both values
		/// go through quoteLiteral.
		/// </summary>
		private bool TableExists(string tableName, string tableType)
		{
			return rowExists($"SELECT table_name FROM information_schema.tables WHERE table_catalog = current_database() AND table_schema = current_schema() AND table_type = {Scripter.quoteLiteral(tableType)} AND table_name = lower({Scripter.quoteLiteral(tableName)})");
		}

		public override bool TableExists(string tableName)
		{
			return TableExists(tableName, "BASE TABLE");
		}

		public override bool ViewExists(string tableName)
		{
			return TableExists(tableName, "VIEW");
		}

		public override IEnumerable<NonTableEntity> GetRoutines(Version dbmsVersion)
		{
			return PgSqlRoutinesReader.GetRoutines(adapterSupplier);
		}

		//not efficient but called rarely
		protected override List<Trigger> GetForeignKeysInTriggersForReferencedTables(string tableName)
		{
			// Keeps the Delete triggers on the given table whose body contains the " exists for
			// this " marker, and leaves out those whose names start with Usr.
			GetTriggers();
			var result = new List<Trigger>();
			foreach (var t in rawTriggers.Where(t => t.RelatedTable.Equals(tableName, StringComparison.OrdinalIgnoreCase)))
			{
				if (IsFkTrigger(t) && !t.Name.StartsWith("Usr", StringComparison.OrdinalIgnoreCase))
				{
					result.Add(t);
				}
			}
			return result;
		}

		private const string triggerMarker = " exists for this ";

		private static bool IsFkTrigger(Trigger trigger)
		{
			return trigger.TriggeredBy.GetValueOrDefault() == TriggeringAction.Delete
			       && HasFkTriggerMarker(trigger.Declaration, 0);
		}

		private static bool HasFkTriggerMarker(string triggerBody, int index)
		{
			return triggerBody.IndexOfCi(triggerMarker, index) >= 0;
		}
	}
}
