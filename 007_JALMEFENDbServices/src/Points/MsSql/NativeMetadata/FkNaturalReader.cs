using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MsSql.NativeMetadata
{
	/// <summary>
	/// Reads the declared foreign keys of the tables of one schema, one TableForeignKey per
	/// constraint, with its column pairs in constraint order.
	/// </summary>
	public static class FkNaturalReader
	{
		private const string Query = "SELECT pt.name, fk.name, pc.name, rt.name, rc.name " +
			"FROM sys.foreign_keys fk " +
			"INNER JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id " +
			"INNER JOIN sys.objects pt ON pt.object_id = fk.parent_object_id " +
			"INNER JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id " +
			"INNER JOIN sys.objects rt ON rt.object_id = fk.referenced_object_id " +
			"INNER JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id " +
			"WHERE pt.schema_id = SCHEMA_ID(@schema) " +
			"ORDER BY pt.name, fk.name, fkc.constraint_column_id";

		private static string GetTableName(IDataReader dr)
		{
			return dr.GetString(0);
		}

		/// <summary>
		/// Returns the keys by parent table name, compared ignoring case. Tables without foreign
		/// keys have no entry.
		/// </summary>
		public static IDictionary<string, List<TableForeignKey>> Load(Func<DbAdapterBase> adapterSupplier, string schemaName)
		{
			Dictionary<string, List<TableForeignKey>> result = new Dictionary<string, List<TableForeignKey>>(StringComparer.OrdinalIgnoreCase);
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand cmd = adapter.createCommand())
			{
				cmd.CommandTimeout = MsSqlSchemaReader.SchemaReaderTimeout;
				cmd.CommandText = Query;
				adapter.AddParameter(cmd, "@schema", schemaName);
				using (IDataReader dr = cmd.ExecuteReader())
				{
					string lastTableName = null;
					string lastConstraintName = null;
					List<TableForeignKey> foreignKeys = null;
					TableForeignKey fk = null;
					while (dr.Read())
					{
						string tableName = GetTableName(dr);
						if (tableName != lastTableName)
						{
							if (!result.TryGetValue(tableName, out foreignKeys))
							{
								foreignKeys = new List<TableForeignKey>();
								result.Add(tableName, foreignKeys);
							}
							// A constraint name reused on another table still starts a new key.
							lastConstraintName = null;
							lastTableName = tableName;
						}
						string constraintName = dr.GetString(1);
						if (constraintName != lastConstraintName)
						{
							fk = new TableForeignKey(constraintName, null)
							{
								ParentTable = tableName,
								ReferencedTable = dr.GetString(3),
								implementation = TableForeignKey.Implementation.NativeFk
							};
							foreignKeys.Add(fk);
							lastConstraintName = constraintName;
						}
						// Pairs are (parent column, referenced column).
						fk.Columns.Add(Tuple.Create(dr.GetString(2), dr.GetString(4)));
					}
				}
			}
			return result;
		}
	}
}
