using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MsSql.NativeMetadata
{
	/// <summary>
	/// Reads the indexes of the tables of one schema: one TableIndex per index with its key columns
	/// in key order and its included columns, plus the full-text index of a table with the name of
	/// its key index, as MsSqlScripter writes them.
	/// </summary>
	public static class IndexReader
	{
		/// <summary>
		/// Heaps (type 0) and hypothetical indexes are left out. Key columns come before included
		/// columns, each in their own order.
		/// </summary>
		private const string SelectList = "SELECT o.name, i.name, i.is_unique, i.is_primary_key, i.is_unique_constraint, i.type, i.is_disabled, c.name, ic.is_descending_key, ic.is_included_column " +
			"FROM sys.indexes i " +
			"INNER JOIN sys.objects o ON o.object_id = i.object_id " +
			"INNER JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
			"INNER JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
			"WHERE o.type = 'U' AND o.is_ms_shipped = 0 AND o.schema_id = SCHEMA_ID(@schema) AND i.type IN (1, 2) AND i.is_hypothetical = 0";

		private const string Query = SelectList + " ORDER BY o.name, i.name, ic.is_included_column, ic.key_ordinal, ic.index_column_id";

		private const string QueryPerTable = SelectList + " AND o.name = @tableName ORDER BY o.name, i.name, ic.is_included_column, ic.key_ordinal, ic.index_column_id";

		/// <summary>
		/// One row per column of a full-text index, with the name of the unique index that serves
		/// as its key.
		/// </summary>
		private const string FullTextSelectList = "SELECT o.name, ki.name, c.name " +
			"FROM sys.fulltext_indexes fi " +
			"INNER JOIN sys.objects o ON o.object_id = fi.object_id " +
			"INNER JOIN sys.indexes ki ON ki.object_id = fi.object_id AND ki.index_id = fi.unique_index_id " +
			"INNER JOIN sys.fulltext_index_columns fic ON fic.object_id = fi.object_id " +
			"INNER JOIN sys.columns c ON c.object_id = fic.object_id AND c.column_id = fic.column_id " +
			"WHERE o.type = 'U' AND o.is_ms_shipped = 0 AND o.schema_id = SCHEMA_ID(@schema)";

		private const string FullTextQuery = FullTextSelectList + " ORDER BY o.name, fic.column_id";

		private const string FullTextQueryPerTable = FullTextSelectList + " AND o.name = @tableName ORDER BY o.name, fic.column_id";

		/// <summary>
		/// SQL Server gives full-text indexes no name; this one is used for them.
		/// </summary>
		public static string FullTextIndexName(string tableName)
		{
			return tableName + "_FullText";
		}

		/// <summary>
		/// Reads every index of the schema, grouped by table name ignoring case. Each list starts
		/// with the primary key, if there is one.
		/// </summary>
		public static IDictionary<string, List<TableIndex>> LoadIndexes(Func<DbAdapterBase> adapterSupplier, string schemaName)
		{
			Dictionary<string, List<TableIndex>> result = new Dictionary<string, List<TableIndex>>(StringComparer.OrdinalIgnoreCase);
			Func<string, List<TableIndex>> getTableIndexes = tableName =>
			{
				if (!result.TryGetValue(tableName, out List<TableIndex> indexes))
				{
					indexes = new List<TableIndex>();
					result.Add(tableName, indexes);
				}
				return indexes;
			};
			LoadTableIndexes(adapterSupplier, Query, schemaName, null, getTableIndexes);
			LoadFullTextIndexes(adapterSupplier, FullTextQuery, schemaName, null, getTableIndexes);
			return result;
		}

		public static List<TableIndex> LoadForTable(Func<DbAdapterBase> adapterSupplier, string schemaName, string tableName)
		{
			List<TableIndex> result = new List<TableIndex>();
			LoadTableIndexes(adapterSupplier, QueryPerTable, schemaName, tableName, t => result);
			LoadFullTextIndexes(adapterSupplier, FullTextQueryPerTable, schemaName, tableName, t => result);
			return result;
		}

		/// <summary>
		/// Rows are ordered so that all columns of an index come one after another; a new index
		/// starts when the table or the index name changes.
		/// </summary>
		private static void LoadTableIndexes(Func<DbAdapterBase> adapterSupplier, string query, string schemaName, string tableName, Func<string, List<TableIndex>> getTableIndexes)
		{
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand cmd = adapter.createCommand())
			{
				cmd.CommandTimeout = MsSqlSchemaReader.SchemaReaderTimeout;
				cmd.CommandText = query;
				adapter.AddParameter(cmd, "@schema", schemaName);
				if (tableName != null)
					adapter.AddParameter(cmd, "@tableName", tableName);
				using (IDataReader dr = cmd.ExecuteReader())
				{
					string lastTableName = null;
					string lastIndexName = null;
					TableIndex index = null;
					while (dr.Read())
					{
						string table = dr.GetString(0);
						string indexName = dr.GetString(1);
						if (table != lastTableName || indexName != lastIndexName)
						{
							bool isPrimary = dr.GetBoolean(3);
							index = new TableIndex(indexName, isPrimary, dr.GetBoolean(2))
							{
								IsUniqueConstraint = dr.GetBoolean(4),
								// type 1 is the clustered index.
								IsClustered = dr.GetByte(5) == 1,
								mssqlIsDisabled = dr.GetBoolean(6),
								Status = TableEntityStatus.CoreObject
							};
							List<TableIndex> indexes = getTableIndexes(table);
							// The primary key goes first so callers find it at index 0.
							if (isPrimary)
								indexes.Insert(0, index);
							else
								indexes.Add(index);
							lastTableName = table;
							lastIndexName = indexName;
						}

						string columnName = dr.GetString(7);
						if (dr.GetBoolean(9))
						{
							// The list stays null for indexes without included columns, as the
							// schema XML reader leaves it.
							if (index.mssqlIncludedColumns == null)
								index.mssqlIncludedColumns = new List<string>();
							index.mssqlIncludedColumns.Add(columnName);
						}
						else
						{
							index.Columns.Add(new TableIndexOnColumn(columnName) { IsDesc = dr.GetBoolean(8) });
						}
					}
				}
			}
		}

		/// <summary>
		/// A table has at most one full-text index; it is added after the other indexes.
		/// </summary>
		private static void LoadFullTextIndexes(Func<DbAdapterBase> adapterSupplier, string query, string schemaName, string tableName, Func<string, List<TableIndex>> getTableIndexes)
		{
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand cmd = adapter.createCommand())
			{
				cmd.CommandTimeout = MsSqlSchemaReader.SchemaReaderTimeout;
				cmd.CommandText = query;
				adapter.AddParameter(cmd, "@schema", schemaName);
				if (tableName != null)
					adapter.AddParameter(cmd, "@tableName", tableName);
				using (IDataReader dr = cmd.ExecuteReader())
				{
					string lastTableName = null;
					TableIndex index = null;
					while (dr.Read())
					{
						string table = dr.GetString(0);
						if (table != lastTableName)
						{
							index = new TableIndex(FullTextIndexName(table))
							{
								IsFullText = true,
								mssqlRelatedIndexName = dr.GetString(1),
								Status = TableEntityStatus.CoreObject
							};
							getTableIndexes(table).Add(index);
							lastTableName = table;
						}
						index.Columns.Add(new TableIndexOnColumn(dr.GetString(2)));
					}
				}
			}
		}
	}
}
