/*
 * Loads the native foreign keys of the current database from KEY_COLUMN_USAGE into lists of
 * TableForeignKey, keyed by table name ignoring case. The query orders rows by table, constraint
 * and ordinal position, so a single pass works. A new key is created on the first row of each
 * constraint name, and each following row appends one column pair to that key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using TableForeignKey = JALMEFEN.DbServices.Model.Entities.TableForeignKey;

namespace JALMEFEN.DbServices.Points.MySql.NativeMetadata;

public class FkNaturalReader
{
	protected const string Query = "SELECT table_name, constraint_name, column_name, referenced_table_name, referenced_column_name FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE table_schema = DATABASE() AND referenced_table_name IS NOT NULL ORDER BY table_name, constraint_name, ordinal_position";

	private static string GetTableName(IDataReader dr)
	{
		return dr.GetString(0);
	}

	public static IDictionary<string, List<TableForeignKey>> Load(Func<DbAdapterBase> adapterSupplier)
	{
		Dictionary<string, List<TableForeignKey>> foreignKeysByTable = new Dictionary<string, List<TableForeignKey>>(StringComparer.OrdinalIgnoreCase);
		using (DbAdapterBase dbAdapterBase = adapterSupplier())
		{
			using IDbCommand dbCommand = dbAdapterBase.createCommand();
			dbCommand.CommandText = Query;
			dbCommand.CommandTimeout = MySqlSchemaReader.SchemaReaderTimeout;
			using IDataReader dataReader = dbCommand.ExecuteReader();
			string lastTableName = null;
			string lastConstraintName = null;
			List<TableForeignKey> foreignKeys = null;
			TableForeignKey tableForeignKey = null;
			while (dataReader.Read())
			{
				string tableName = GetTableName(dataReader);
				if (tableName != lastTableName)
				{
					if (!foreignKeysByTable.TryGetValue(tableName, out foreignKeys))
					{
						foreignKeys = new List<TableForeignKey>();
						foreignKeysByTable.Add(tableName, foreignKeys);
						// The constraint tracker resets only when a new table list is created, so
						// that the first constraint of a new table always starts a new key.
						lastConstraintName = null;
					}
					lastTableName = tableName;
				}
				string constraintName;
				// A change of name starts a new key. For example, fk_a with two columns gives one
				// TableForeignKey holding two pairs.
				if ((constraintName = dataReader.GetString(1)) != lastConstraintName)
				{
					tableForeignKey = new TableForeignKey(constraintName, null)
					{
						ParentTable = dataReader.GetString(0),
						ReferencedTable = dataReader.GetString(3),
						implementation = TableForeignKey.Implementation.NativeFk
					};
					foreignKeys.Add(tableForeignKey);
					lastConstraintName = constraintName;
				}
				// Each pair is the local column and the referenced column, in ordinal order.
				tableForeignKey.Columns.Add(Tuple.Create(dataReader.GetString(2), dataReader.GetString(4)));
			}
		}
		return foreignKeysByTable;
	}
}
