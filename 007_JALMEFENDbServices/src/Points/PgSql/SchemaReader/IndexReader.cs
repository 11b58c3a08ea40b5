/*
 * Loads PostgreSQL index metadata for the current schema and turns it into PgTableIndex objects
 * with their columns. LoadIndexes fills a dictionary keyed by table, while LoadForTable runs a
 * query filtered to one table and fills a single list. Both hand their query to LoadTableIndexes,
 * along with a callback that picks the list for each row's table. The rows are ordered so that
 * each index's columns are contiguous, which lets the shared loop start a new index whenever the
 * index name changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.PgSql.SchemaReader
{
	public static class IndexReader
	{
		/// <summary>
		/// Returns one row per index column, joining pg_index to the index and table classes, the
		/// index's attributes and their types. ind_column is the part of the index definition
		/// caught between the #" markers of the SQL substring pattern; only full-text indexes read
		/// it.
		/// </summary>
		private const string Query = @"SELECT t.relname tableName,
			i.relname indexName,
			indisunique, indisprimary, indisclustered,
			attname, a.attnum, substring(pg_get_indexdef(b.indexrelid) from '%INDEX%gin%to_tsvector%::regconfig, (add_email_parts)?_(#""%#"")_::text%' for '#') ind_column,
			pg_get_indexdef(b.indexrelid) ind_definition, typ.typname, attlen
		FROM pg_index b, pg_class i, pg_class t, pg_attribute a, pg_type typ, pg_namespace n
		where indexrelid = i.oid AND indrelid = t.oid AND a.attrelid = i.oid AND typ.oid = a.atttypid
			AND n.oid = t.relnamespace AND n.nspname = current_schema()
		ORDER BY tablename, indexname, a.attnum";

		/// <summary>
		/// Same columns as Query, filtered to one table. {0} receives an already quoted literal,
		/// and lower() matches the lowercase form in which unquoted identifiers are stored.
		/// </summary>
		private const string QueryPerTable = @"SELECT t.relname tableName,
			i.relname indexName,
			indisunique, indisprimary, indisclustered,
			attname, a.attnum, substring(pg_get_indexdef(b.indexrelid) from '%INDEX%gin%to_tsvector%::regconfig, (add_email_parts)?_(#""%#"")_::text%' for '#') ind_column,
			pg_get_indexdef(b.indexrelid) ind_definition, typ.typname, attlen col_datatype
		FROM pg_index b, pg_class i, pg_class t, pg_attribute a, pg_type typ, pg_namespace n
		where indexrelid = i.oid AND indrelid = t.oid AND a.attrelid = i.oid AND typ.oid = a.atttypid
			AND n.oid = t.relnamespace AND n.nspname = current_schema() AND t.relname = lower({0})
		ORDER BY indexname, a.attnum";

		public static IDictionary<string, List<TableIndex>> LoadIndexes(Func<DbAdapterBase> adapterSupplier)
		{
			var allIndices = new Dictionary<string, List<TableIndex>>(StringComparer.OrdinalIgnoreCase);	//key:table

			LoadTableIndexes(adapterSupplier, Query, tableName =>
			{
				if (!allIndices.TryGetValue(tableName, out var indices))
				{
					indices = new List<TableIndex>();
					allIndices.Add(tableName, indices);
				}
				return indices;
			});

			return allIndices;
		}

		public static List<TableIndex> LoadForTable(Func<DbAdapterBase> adapterSupplier, string tableName, PgSqlScripter scripter)
		{
			List<TableIndex> result = new List<TableIndex>();

			// The callback ignores the table name and returns the same list each time, since the
			// query already covers only one table.
			LoadTableIndexes(adapterSupplier, string.Format(QueryPerTable, scripter.quoteLiteral(tableName)), t => result);

			return result;
		}

		/// <summary>
		/// getTableIndexes is called for every row and must return the list for that row's table.
		/// index carries the index being filled from one row to the next.
		/// </summary>
		private static void LoadTableIndexes(Func<DbAdapterBase> adapterSupplier, string query, Func<string, List<TableIndex>> getTableIndexes)
		{
			using (var adapter = adapterSupplier())
			using (var cmd = adapter.createCommand())
			{
				cmd.CommandTimeout = PgSqlSchemaReader.SchemaReaderTimeout;
				cmd.CommandText = query;
				using (var dr = cmd.ExecuteReader())
				{
					string lastIndexName = null;
					TableIndex index = null;

					while (dr.Read())
					{
						var indices = getTableIndexes(dr.GetString(0));
						string indexName = dr.GetString(1);
						string columnName = dr.GetString(5);
						// An expression column reported under the name to_tsvector marks the whole
						// index as full text.
						bool isFullText = "to_tsvector".Equals(columnName, StringComparison.OrdinalIgnoreCase);

						// Only the first row of an index builds the object; later rows with the
						// same name only add columns. A primary key goes to the front of its
						// table's list.
						if (indexName != lastIndexName)
						{
							var isUnique = dr.GetBoolean(2);
							var isPrimary = dr.GetBoolean(3);
							var isClustered = dr.GetBoolean(4);
							index = new PgTableIndex(indexName, isPrimary, isUnique)
							{
								IsClustered = isClustered,
								Status = TableEntityStatus.CoreObject,
								IsFullText = isFullText,
								Definition = dr.GetString(8),
								TableName = dr.GetString(0)
							};
							if (isPrimary)
							{
								indices.Insert(0, index);
							}
							else
							{
								indices.Add(index);
							}
							lastIndexName = indexName;
						}

						// Columns
						if (isFullText)
						{
							// GIN to_tsvector
							// "to_tsvector('english'::regconfig, (email)::text)") => email
							// "to_tsvector('english'::regconfig, ((((firstname)::text || ' '::text) || (lastname)::text) || ' '::text) || (email)::text)" => firstname || lastname ||email
							// "to_tsvector('english'::regconfig, regexp_replace((filefilename), '(\\.)', ' '::text, 'g'::text)) => should be 'filefilename'-> will be '(filefilename)'
							foreach (var t in dr.GetString(7).Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries))
							{
								// Trace: the piece "(email)::text)" loses its closing bracket,
								// then its "::text" suffix, giving "(email)", then its outer
								// brackets, giving "email". Pieces that start with a quote, such
								// as ' '::text, are literals and are skipped.
								var colName = t.Trim().TrimEnd(')');
								if (colName.EndsWith("::text"))
								{
									colName = colName.Substring(0, colName.Length - "::text".Length);
								}

								colName = colName.TrimStart('(').TrimEnd(')');
								if (colName.StartsWith("'"))
								{
									continue;
								}
								// Each full-text column gets the type of this row's index
								// attribute, taken from columns 9 and 10.
								var typeParsed = ColumnReader.SqlDbTypeFromSystemType(dr.GetString(9), dr.GetInt32(10), out _);

								index?.Columns.Add(new TableIndexOnColumn(colName) { IsDesc = false, DbType = typeParsed });
							}
						}
						else
						{
							var typeParsed = ColumnReader.SqlDbTypeFromSystemType(dr.GetString(9), dr.GetInt32(10), out _);

							index?.Columns.Add(new TableIndexOnColumn(dr.GetString(5)) { IsDesc = false, DbType = typeParsed });
						}
					}
				}
			}
		}
	}

	public class PgTableIndex : TableIndex
	{
		internal PgTableIndex(string name, bool isPrimaryKey = false, bool isUnique = false)
			: base(name, isPrimaryKey, isUnique)
		{
		}

		public string Definition { get; set; }
		public string TableName { get; set; }

		/// <summary>
		/// Full-text indexes are compared by their SQL text rather than by their column list.
		/// </summary>
		public override bool CompareBySqlText => IsFullText;

		/// <summary>
		/// Any string-typed column makes the comparison include data types.
		/// </summary>
		public override bool CompareWithDataType => Columns.Any(c => IsStringType(c.DbType));

		private static bool IsStringType(SqlDbType dbType)
		{
			switch (dbType)
			{
				case SqlDbType.Char:
				case SqlDbType.NChar:
				case SqlDbType.NText:
				case SqlDbType.NVarChar:
				case SqlDbType.Text:
				case SqlDbType.VarChar:
					return true;
				default:
					return false;
			}
		}
	}
}
