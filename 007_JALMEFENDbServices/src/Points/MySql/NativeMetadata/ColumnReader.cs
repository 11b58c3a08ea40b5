/*
 * Reads MySQL column metadata for the current database from information_schema.COLUMNS and turns
 * each row into a TableColumn. Each public loader gets an adapter from the supplied factory, runs
 * one of the query constants and passes each row to Read. Read works out the SqlDbType, size,
 * precision, scale, collation, identity flag and a default-value category. The whole-schema and
 * single-table loaders first read the view names so each entity can be tagged View or Table. All
 * three column queries return the same columns in the same order, and Read depends on those
 * ordinal positions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Model;
using TableColumn = JALMEFEN.DbServices.Model.Entities.TableColumn;

namespace JALMEFEN.DbServices.Points.MySql.NativeMetadata;

public static class ColumnReader
{
	/// <summary>
	/// Positions 0 to 13 here are what Read reads by index, so all three column queries must keep
	/// this order; IsPrimary, identity and default_expression are comparisons that MySQL evaluates
	/// to 0 or 1.
	/// </summary>
	private const string Query = "SELECT c.TABLE_NAME, COLUMN_NAME, COLUMN_DEFAULT, IS_NULLABLE, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, CHARACTER_SET_NAME, COLUMN_KEY = 'PRI' AS IsPrimary, extra = 'auto_increment' as `identity`, COLUMN_COMMENT, EXTRA = 'DEFAULT_GENERATED' AS `default_expression`, `COLLATION_NAME` FROM information_schema.`COLUMNS` c WHERE c.table_schema = DATABASE() ORDER BY c.`TABLE_NAME`, `ORDINAL_POSITION`";

	private const string QueryForSingleTable = "SELECT c.TABLE_NAME, COLUMN_NAME, COLUMN_DEFAULT, IS_NULLABLE, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, CHARACTER_SET_NAME, COLUMN_KEY = 'PRI' AS IsPrimary, extra = 'auto_increment' as `identity`, COLUMN_COMMENT, EXTRA = 'DEFAULT_GENERATED' AS `default_expression`, `COLLATION_NAME` FROM information_schema.`COLUMNS` c WHERE c.table_schema = DATABASE() AND c.`TABLE_NAME` = @tableName ORDER BY `ORDINAL_POSITION`";

	/// <summary>
	/// There is no ORDER BY because schema, table and column name pick out at most one column;
	/// LoadSingleColumn reads only the first row anyway.
	/// </summary>
	private const string QueryForSingleColumn = "SELECT c.TABLE_NAME, COLUMN_NAME, COLUMN_DEFAULT, IS_NULLABLE, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, CHARACTER_SET_NAME, COLUMN_KEY = 'PRI' AS IsPrimary, extra = 'auto_increment' as `identity`, COLUMN_COMMENT, EXTRA = 'DEFAULT_GENERATED' AS `default_expression`, `COLLATION_NAME` FROM information_schema.`COLUMNS` c WHERE c.table_schema = DATABASE() AND c.`TABLE_NAME` = @tableName AND c.`COLUMN_NAME` = @columnName";

	/// <summary>
	/// View names in the current schema; the loaders compare against this list to choose
	/// EntityType.View over EntityType.Table.
	/// </summary>
	private const string QuerySelectViews = "SELECT table_name FROM information_schema.`views` v WHERE v.table_schema = DATABASE()";

	private static string GetTableName(IDataReader dr)
	{
		return dr.GetString(0);
	}

	/// <summary>
	/// A null value becomes DBNull.Value, so the provider sends SQL NULL.
	/// </summary>
	private static void AddParameter(IDbCommand command, string name, object value)
	{
		IDbDataParameter parameter = command.CreateParameter();
		parameter.ParameterName = name;
		parameter.Value = value ?? DBNull.Value;
		command.Parameters.Add(parameter);
	}

	/// <summary>
	/// Builds one TableColumn from the reader's current row, which must have the column layout of
	/// the queries above.
	/// </summary>
	private static TableColumn Read(IDataReader dr)
	{
		string name = dr.GetString(1);
		string trimmedName = name.Trim();
		if (trimmedName != name)
		{
			name = trimmedName;
		}
		// CHARACTER_MAXIMUM_LENGTH is read as 64-bit because long types report lengths above int
		// range; for example, longtext reports 4294967295.
		long maxLength = ((!dr.IsDBNull(5)) ? dr.GetInt64(5) : 0);
		TableColumn tableColumn = new TableColumn(name)
		{
			IsNullable = "yes".Equals(dr.GetString(3), StringComparison.OrdinalIgnoreCase)
		};
		// Size is the character length when one is present, or -1 if it exceeds int.MaxValue.
		// Otherwise it falls back to NUMERIC_PRECISION, then to 0. For example, varchar(50) gives
		// 50, decimal(18,2) gives 18 and longtext gives -1.
		tableColumn.Size = ((!dr.IsDBNull(5)) ? ((maxLength <= int.MaxValue) ? ((int)maxLength) : (-1)) : (dr.IsDBNull(6) ? 0 : dr.GetInt32(6)));
		tableColumn.Precision = (dr.IsDBNull(6) ? 0 : dr.GetInt32(6));
		// Scale stays null for non-numeric columns, whereas Precision falls back to 0.
		tableColumn.Scale = (!dr.IsDBNull(7) ? new int?(dr.GetInt32(7)) : null);
		tableColumn.Collation = (dr.IsDBNull(13) ? null : dr.GetString(13));
		// The comment text is searched for marker substrings both in the type mapping and in the
		// CompanyMask default.
		string comment = dr.GetString(11);
		tableColumn.Type = SqlDbTypeFromSystemType(dr.GetString(4), dr.IsDBNull(8) ? null : dr.GetString(8), comment, tableColumn.Size, out var isMaxLength);
		// Longtext and longblob always get Size -1, whatever length was reported.
		if (isMaxLength)
		{
			tableColumn.Size = -1;
		}
		bool isAutoIncrement = dr.GetBoolean(10);
		string defaultValue = (dr.IsDBNull(2) ? null : dr.GetString(2));
		// Certain fixed column names choose the default category before the default text is looked
		// at.
		switch (tableColumn.Name)
		{
		case "DeletedDatabaseRecord":
		case "CompanyID":
			tableColumn.Default.Type = DefaultValueType.Zero;
			break;
		case "CompanyMask":
			// The raw default of CompanyMask is dropped, so RawValue ends up null and
			// IsDefaultExpression false.
			defaultValue = null;
			tableColumn.Default.Type = DefaultValueType.CompanyMaskReadOnly;
			// df_Mask00 is tested before df_MaskFF, so a comment containing both gives NoAccess.
			if (comment.Contains("df_Mask00"))
			{
				tableColumn.Default.Type = DefaultValueType.CompanyMaskNoAccess;
			}
			else if (comment.Contains("df_MaskFF"))
			{
				tableColumn.Default.Type = DefaultValueType.CompanyMaskReadWrite;
			}
			break;
		case "GroupMask":
			tableColumn.Default.Type = DefaultValueType.BinaryMaskZero;
			break;
		default:
			string upperDefault = defaultValue?.ToUpper();
			// Matches NOW() and CURRENT_TIMESTAMP regardless of case, plus precision forms such as
			// CURRENT_TIMESTAMP(6).
			if (upperDefault == "NOW()" || upperDefault == "CURRENT_TIMESTAMP" || (defaultValue?.StartsWith("CURRENT_TIMESTAMP(", StringComparison.OrdinalIgnoreCase) ?? false))
			{
				tableColumn.Default.Type = DefaultValueType.CurrentDateTime;
			}
			else if (isAutoIncrement && tableColumn.Name.StartsWith("Company"))
			{
				tableColumn.Default.Type = DefaultValueType.IdentCurrent;
			}
			else if (defaultValue == "0")
			{
				tableColumn.Default.Type = DefaultValueType.Zero;
			}
			else if (defaultValue != null && defaultValue.Length >= 1 && defaultValue[0] == '0')
			{
				bool isZero = true;
				for (int i = 0; i < defaultValue.Length; i++)
				{
					isZero &= defaultValue[i] == '0' || defaultValue[i] == '.';
				}
				if (isZero)
				{
					tableColumn.Default.Type = DefaultValueType.Zero;
				}
			}
			else
			{
				tableColumn.Default.Type = DefaultValueType.None;
			}
			break;
		}
		// RawValue is assigned after the switch so that the cleared CompanyMask value is what gets
		// stored.
		tableColumn.Default.RawValue = defaultValue;
		// Marked as an expression only when a default exists and EXTRA equals DEFAULT_GENERATED.
		tableColumn.Default.IsDefaultExpression = defaultValue != null && dr.GetBoolean(12);
		tableColumn.Identity = dr.GetBoolean(10);
		return tableColumn;
	}

	/// <summary>
	/// Maps a MySQL DATA_TYPE to a SqlDbType, refined by charset and comment markers. isMaxLength
	/// is set only for longtext and longblob, and unknown types become Udt.
	/// </summary>
	private static SqlDbType SqlDbTypeFromSystemType(string dataType, string charset, string comment, int size, out bool isMaxLength)
	{
		isMaxLength = false;
		// The type name is lowercased, but the char and varchar charset switches compare exact
		// strings, while the text branch compares charset ignoring case.
		switch (dataType.ToLowerInvariant())
		{
		case "int":
			return SqlDbType.Int;
		case "smallint":
			return SqlDbType.SmallInt;
		case "bigint":
			return SqlDbType.BigInt;
		case "tinyint":
			if (!comment.Contains("sy_boolean"))
			{
				return SqlDbType.TinyInt;
			}
			return SqlDbType.Bit;
		case "bit":
			// Here size is the Size from Read, which for bit is NUMERIC_PRECISION, so bit(8)
			// becomes Udt.
			if (size != 1)
			{
				return SqlDbType.Udt;
			}
			return SqlDbType.Bit;
		case "tinytext":
		case "text":
		case "mediumtext":
			// A null or non-utf8mb4 charset gives Text.
			if (!"utf8mb4".Equals(charset, StringComparison.OrdinalIgnoreCase))
			{
				return SqlDbType.Text;
			}
			return SqlDbType.NText;
		case "longtext":
			isMaxLength = true;
			// Longtext falls into the varchar charset mapping after flagging max length, so a
			// utf8mb4 longtext becomes NVarChar with Size -1.
			goto case "varchar";
		case "char":
			if (comment.Contains("sy_guid"))
			{
				return SqlDbType.UniqueIdentifier;
			}
			// Any charset other than utf8mb4 or latin1, including null, maps to Text.
			switch (charset)
			{
			case "utf8mb4":
				return SqlDbType.NChar;
			case "latin1":
				return SqlDbType.Char;
			default:
				return SqlDbType.Text;
			}
		case "varchar":
			switch (charset)
			{
			case "utf8mb4":
				return SqlDbType.NVarChar;
			case "latin1":
				return SqlDbType.VarChar;
			default:
				return SqlDbType.Text;
			}
		case "binary":
			if (!comment.Contains("sy_guid"))
			{
				return SqlDbType.Binary;
			}
			return SqlDbType.UniqueIdentifier;
		case "varbinary":
			return SqlDbType.VarBinary;
		case "longblob":
			isMaxLength = true;
			return SqlDbType.VarBinary;
		case "timestamp":
			return SqlDbType.Timestamp;
		case "datetime":
			if (!comment.Contains("sy_smalldate"))
			{
				return SqlDbType.DateTime;
			}
			return SqlDbType.SmallDateTime;
		case "decimal":
			return SqlDbType.Decimal;
		// MySQL float is single precision, so it maps to Real, and MySQL double maps to Float.
		case "float":
			return SqlDbType.Real;
		case "double":
			return SqlDbType.Float;
		case "time":
			return SqlDbType.Time;
		case "date":
			return SqlDbType.Date;
		default:
			return SqlDbType.Udt;
		}
	}

	public static IDictionary<string, Tuple<EntityType, List<TableColumn>>> LoadColumns(Func<DbAdapterBase> adapterSupplier)
	{
		// Keys are sorted and compared ignoring case.
		SortedDictionary<string, Tuple<EntityType, List<TableColumn>>> columnsByTable = new SortedDictionary<string, Tuple<EntityType, List<TableColumn>>>(StringComparer.OrdinalIgnoreCase);
		using (DbAdapterBase dbAdapterBase = adapterSupplier())
		{
			// The view list is read and its reader closed before the column reader opens on the
			// same adapter.
			List<string> views = getViews(dbAdapterBase);
			using IDbCommand dbCommand = dbAdapterBase.createCommand();
			dbCommand.CommandTimeout = MySqlSchemaReader.SchemaReaderTimeout;
			dbCommand.CommandText = Query;
			using IDataReader dataReader = dbCommand.ExecuteReader();
			string lastTableName = null;
			Tuple<EntityType, List<TableColumn>> entry = null;
			while (dataReader.Read())
			{
				string tableName = GetTableName(dataReader);
				// Rows arrive ordered by table, so the dictionary is consulted only when the table
				// name changes. TryGetValue merges names that differ only by case into one entry.
				if (tableName != lastTableName)
				{
					if (!columnsByTable.TryGetValue(tableName, out entry))
					{
						// List.Contains is case-sensitive, so a view name must match the table
						// name exactly to be tagged View.
						entry = Tuple.Create(views.Contains(tableName) ? EntityType.View : EntityType.Table, new List<TableColumn>());
						columnsByTable.Add(tableName, entry);
					}
					lastTableName = tableName;
				}
				entry.Item2.Add(Read(dataReader));
			}
		}
		return columnsByTable;
	}

	private static List<string> getViews(DbAdapterBase adapter)
	{
		List<string> views = new List<string>();
		using (IDbCommand dbCommand = adapter.createCommand())
		{
			dbCommand.CommandText = QuerySelectViews;
			dbCommand.CommandTimeout = MySqlSchemaReader.SchemaReaderTimeout;
			using IDataReader dataReader = dbCommand.ExecuteReader();
			while (dataReader.Read())
			{
				views.Add(dataReader.GetString(0));
			}
		}
		return views;
	}

	/// <summary>
	/// If no rows come back, the list is empty and type stays Unknown.
	/// </summary>
	public static List<TableColumn> LoadColumns(Func<DbAdapterBase> adapterSupplier, string tableName, out EntityType type)
	{
		List<TableColumn> columns = new List<TableColumn>();
		type = EntityType.Unknown;
		using (DbAdapterBase dbAdapterBase = adapterSupplier.Invoke())
		{
			List<string> views = getViews(dbAdapterBase);
			using IDbCommand dbCommand = dbAdapterBase.createCommand();
			dbCommand.CommandTimeout = MySqlSchemaReader.SchemaReaderTimeout;
			dbCommand.CommandText = QueryForSingleTable;
			AddParameter(dbCommand, "@tableName", tableName);
			using IDataReader dataReader = dbCommand.ExecuteReader();
			while (dataReader.Read())
			{
				// This is assigned on every row but gives the same value each time; it is what
				// separates an existing table from Unknown.
				type = (views.Contains(tableName) ? EntityType.View : EntityType.Table);
				columns.Add(Read(dataReader));
			}
		}
		return columns;
	}

	public static TableColumn LoadSingleColumn(Func<DbAdapterBase> adapterSupplier, string tableName, string columnName)
	{
		using DbAdapterBase dbAdapterBase = adapterSupplier.Invoke();
		using IDbCommand dbCommand = dbAdapterBase.createCommand();
		dbCommand.CommandTimeout = MySqlSchemaReader.SchemaReaderTimeout;
		dbCommand.CommandText = QueryForSingleColumn;
		AddParameter(dbCommand, "@tableName", tableName);
		AddParameter(dbCommand, "@columnName", columnName);
		using IDataReader dataReader = dbCommand.ExecuteReader();
		// Returns null when the table or column is not found.
		if (dataReader.Read())
		{
			return Read(dataReader);
		}
		return null;
	}
}
