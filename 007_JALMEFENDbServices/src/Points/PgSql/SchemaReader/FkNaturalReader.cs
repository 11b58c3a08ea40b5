/*
 * Reads every foreign-key constraint in the current schema from the PostgreSQL catalog and groups
 * the keys by owning table. Load runs one query whose rows arrive sorted by table, constraint and
 * column position, so it can walk them once. It opens a new list when the table name changes and a
 * new TableForeignKey when the constraint name changes. Each row then appends its column pair to
 * the current key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;



namespace JALMEFEN.DbServices.Points.PgSql.SchemaReader
{
	public static class FkNaturalReader
	{
		/// <summary>
		/// Returns one row per column of each foreign key. conkey and confkey are unnested with
		/// ordinality and joined on position, so the nth local column pairs with the nth referenced
		/// column; a two-column key yields two rows.
		/// </summary>
		private const string Query = @"SELECT 
            tbl.relname AS table_name,
            c.conname AS constraint_name,
            col.attname AS column_name,
            f_tbl.relname AS foreign_table_name,
            f_col.attname AS foreign_column_name
          FROM pg_constraint c
          LEFT JOIN LATERAL UNNEST(c.conkey) WITH ORDINALITY AS u(attnum, attposition) ON TRUE
          LEFT JOIN LATERAL UNNEST(c.confkey) WITH ORDINALITY AS f_u(attnum, attposition) ON f_u.attposition = u.attposition
          JOIN pg_class tbl ON tbl.oid = c.conrelid
          JOIN pg_namespace sch ON sch.oid = tbl.relnamespace AND sch.nspname= current_schema()
          LEFT JOIN pg_attribute col ON (col.attrelid = tbl.oid AND col.attnum = u.attnum)
          LEFT JOIN pg_class f_tbl ON f_tbl.oid = c.confrelid
          LEFT JOIN pg_namespace f_sch ON f_sch.oid = f_tbl.relnamespace and f_sch.nspname=current_schema()
          LEFT JOIN pg_attribute f_col ON (f_col.attrelid = f_tbl.oid AND f_col.attnum = f_u.attnum)
          WHERE c.contype='f'
          ORDER BY tbl.relname, c.conname, u.attposition";
		
		
		static string GetTableName(IDataReader dr)
		{
			return dr.GetString(0);
		}
		
		
		public static IDictionary<string, List<TableForeignKey>> Load(Func<DbAdapterBase> adapterSupplier)
		{
			// Table names are compared without regard to case, so lookups by mixed-case names
			// still find their list.
			var result = new Dictionary<string, List<TableForeignKey>>(StringComparer.OrdinalIgnoreCase);
			
			using (var adapter = adapterSupplier())
			using (var cmd = adapter.createCommand())
			{
				cmd.CommandText = Query;
				cmd.CommandTimeout = PgSqlSchemaReader.SchemaReaderTimeout;
				DbAdapterBase.CorrectCommand(cmd);
				
				using (var dr = cmd.ExecuteReader())
				{
					string lastTableName = null;
					string lastForeignKeyName = null;
					List<TableForeignKey> foreignKeyCollector = null;
					TableForeignKey fk = null;
					
					while (dr.Read())
					{
						string tableName = GetTableName(dr);
						
						// Because of the ORDER BY, all rows of one table arrive together, so the
						// dictionary lookup happens once per table rather than once per row.
						if (tableName != lastTableName)
						{
							if (!result.TryGetValue(tableName, out foreignKeyCollector))
							{
								foreignKeyCollector = new List<TableForeignKey>();
								result.Add(tableName, foreignKeyCollector);
								lastForeignKeyName = null;
							}
							lastTableName = tableName;
						}
						
						var fkName = dr.GetString(1);
						if (fkName != lastForeignKeyName)
						{
							fk = new TableForeignKey(fkName, null)
							     {
								     ParentTable = dr.GetString(0),
								     ReferencedTable = dr.GetString(3),
								     implementation = TableForeignKey.Implementation.NativeFk
							     };
							foreignKeyCollector?.Add(fk);
							lastForeignKeyName = fkName;
						}
						
						// Every row adds its (local column, referenced column) pair; a key on (a,
						// b) referencing (x, y) adds (a, x) and then (b, y).
						fk?.Columns.Add(Tuple.Create(dr.GetString(2), dr.GetString(4)));
					}
				}
			}
			
			return result;
		}
	}
}
