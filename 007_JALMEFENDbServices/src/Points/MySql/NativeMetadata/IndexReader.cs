/*
 * Builds TableIndex objects from information_schema.STATISTICS, which returns one row per indexed
 * column. LoadIndexes covers every table in the current schema, grouped ignoring case.
 * LoadForTable covers one table and inlines its name as a quoted literal. Both depend on ordering
 * by index name and sequence: a changed name starts a new index, and otherwise the column is
 * appended. Both set the index status from a name suffix and comment markers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MySql.NativeMetadata;

public class IndexReader
{
	protected const string Query = "SELECT Table_Name, Non_Unique, Index_Name, Seq_In_Index, Column_Name, `Collation`, Sub_Part, `INDEX_COMMENT`, `INDEX_TYPE` FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME, INDEX_NAME, SEQ_IN_INDEX";

	/// <summary>
	/// string.Format fills {0} with the table name already quoted by the scripter.
	/// </summary>
	protected const string QueryPerTable = "SELECT Table_Name, Non_Unique, Index_Name, Seq_In_Index, Column_Name, `Collation`, Sub_Part, `INDEX_COMMENT`, `INDEX_TYPE` FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = {0} ORDER BY INDEX_NAME, SEQ_IN_INDEX";

	private static string GetTableName(IDataReader dr)
	{
		return dr.GetString(0);
	}

	public static IDictionary<string, List<TableIndex>> LoadIndexes(Func<DbAdapterBase> adapterSupplier)
	{
		Dictionary<string, List<TableIndex>> indexesByTable = new Dictionary<string, List<TableIndex>>(StringComparer.OrdinalIgnoreCase);
		using (DbAdapterBase dbAdapterBase = adapterSupplier())
		{
			using IDbCommand dbCommand = dbAdapterBase.createCommand();
			dbCommand.CommandTimeout = MySqlSchemaReader.SchemaReaderTimeout;
			dbCommand.CommandText = Query;
			using IDataReader dataReader = dbCommand.ExecuteReader();
			string lastTableName = null;
			string lastIndexName = null;
			List<TableIndex> indexes = null;
			TableIndex tableIndex = null;
			while (dataReader.Read())
			{
				string tableName = GetTableName(dataReader);
				if (tableName != lastTableName)
				{
					if (!indexesByTable.TryGetValue(tableName, out indexes))
					{
						indexes = new List<TableIndex>();
						indexesByTable.Add(tableName, indexes);
						// The index tracker resets with each new table list, so the first index of
						// the next table is never merged into the previous one.
						lastIndexName = null;
					}
					lastTableName = tableName;
				}
				string indexName;
				if ((indexName = dataReader.GetString(2)) != lastIndexName)
				{
					// Non_Unique = 0 means the index is unique.
					bool isUnique = !dataReader.GetBoolean(1);
					TableEntityStatus status = TableEntityStatus.CoreObject;
					string comment = dataReader.GetString(7);
					string indexType = dataReader.GetString(8);
					bool isFullText = "FULLTEXT".Equals(indexType, StringComparison.OrdinalIgnoreCase);
					// The later checks override the earlier ones: si_tempUpd wins over si_forFK,
					// which wins over the AUTOINCR_Special suffix; with none of them, status is
					// CoreObject.
					if (indexName.EndsWith("AUTOINCR_Special"))
					{
						status = TableEntityStatus.IndexForMySqlAutoIncrement;
					}
					if (comment.Contains("si_forFK"))
					{
						status = TableEntityStatus.IndexForMySqlForeignKey;
					}
					if (comment.Contains("si_tempUpd"))
					{
						status = TableEntityStatus.IndexTemporaryForUpdates;
					}
					// MySQL names the primary key PRIMARY; it is also marked clustered.
					bool isPrimary = indexName.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase);
					tableIndex = new TableIndex(indexName, isPrimary, isUnique)
					{
						IsClustered = isPrimary,
						Status = status,
						IsFullText = isFullText
					};
					if (isPrimary)
					{
						// Putting the primary key at the front keeps it first even though rows
						// arrive sorted by index name.
						indexes.Insert(0, tableIndex);
					}
					else
					{
						indexes.Add(tableIndex);
					}
					lastIndexName = indexName;
				}
				string columnName = dataReader.GetString(4);
				// Collation "D" means descending; "A" or null gives ascending.
				bool isDesc = !dataReader.IsDBNull(5) && dataReader.GetString(5) == "D";
				// A null Sub_Part becomes -1, meaning the whole column is indexed; otherwise the
				// value is the prefix length.
				int width = (dataReader.IsDBNull(6) ? (-1) : dataReader.GetInt32(6));
				tableIndex.Columns.Add(new TableIndexOnColumn(columnName)
				{
					IsDesc = isDesc,
					Width = width
				});
			}
		}
		return indexesByTable;
	}

	/// <summary>
	/// Unlike LoadIndexes, this method keeps the primary key in name order and sets IsDesc to false
	/// on every column.
	/// </summary>
	internal static List<TableIndex> LoadForTable(Func<DbAdapterBase> adapterSupplier, string tableName, MySqlScripter mySqlScripter)
	{
		List<TableIndex> indexes = new List<TableIndex>();
		using (DbAdapterBase dbAdapterBase = adapterSupplier())
		{
			using IDbCommand dbCommand = dbAdapterBase.createCommand();
			dbCommand.CommandTimeout = MySqlSchemaReader.SchemaReaderTimeout;
			// The table name is inserted as a literal from quoteLiteral, not as a command
			// parameter.
			dbCommand.CommandText = string.Format(QueryPerTable, mySqlScripter.quoteLiteral(tableName, null));
			using IDataReader dataReader = dbCommand.ExecuteReader();
			string lastIndexName = null;
			TableIndex tableIndex = null;
			while (dataReader.Read())
			{
				string indexName = dataReader.GetString(2);
				if (indexName != lastIndexName)
				{
					bool isUnique = !dataReader.GetBoolean(1);
					TableEntityStatus status = TableEntityStatus.CoreObject;
					string comment = dataReader.GetString(7);
					string indexType = dataReader.GetString(8);
					bool isFullText = "FULLTEXT".Equals(indexType, StringComparison.OrdinalIgnoreCase);
					if (indexName.EndsWith("AUTOINCR_Special"))
					{
						status = TableEntityStatus.IndexForMySqlAutoIncrement;
					}
					if (comment.Contains("si_forFK"))
					{
						status = TableEntityStatus.IndexForMySqlForeignKey;
					}
					if (comment.Contains("si_tempUpd"))
					{
						status = TableEntityStatus.IndexTemporaryForUpdates;
					}
					bool isPrimary = indexName.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase);
					tableIndex = new TableIndex(indexName, isPrimary, isUnique)
					{
						IsClustered = isPrimary,
						Status = status,
						IsFullText = isFullText
					};
					indexes.Add(tableIndex);
					lastIndexName = indexName;
				}
				string columnName = dataReader.GetString(4);
				// Width uses the same Sub_Part rule as in LoadIndexes.
				int width = (dataReader.IsDBNull(6) ? (-1) : dataReader.GetInt32(6));
				tableIndex.Columns.Add(new TableIndexOnColumn(columnName)
				{
					IsDesc = false,
					Width = width
				});
			}
		}
		return indexes;
	}
}
