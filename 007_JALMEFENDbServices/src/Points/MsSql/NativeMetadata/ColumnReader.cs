using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MsSql.NativeMetadata
{
	/// <summary>
	/// Reads column metadata of the tables and views of one schema from sys.columns and maps each
	/// row to a TableColumn, with the default constraint recognised as a DefaultValueType.
	/// </summary>
	public static class ColumnReader
	{
		/// <summary>
		/// When set, native smalldatetime columns are reported as SqlDbType.Udt, so the keeper sees
		/// them as columns to be altered to the SmallDateTime of the schema (scripted as
		/// DATETIME2(0)).
		/// </summary>
		public static bool TREAT_SMALLDATETIME_AS_UDT;

		/// <summary>
		/// Column order matters: Read and GetTableName fetch by ordinal, so the three column queries
		/// share one select list.
		/// </summary>
		private const string SelectList = "SELECT o.name, c.name, c.system_type_id, c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity, c.collation_name, dc.name, dc.definition, o.type " +
			"FROM sys.columns c " +
			"INNER JOIN sys.objects o ON o.object_id = c.object_id " +
			"LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id " +
			"WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0 AND o.schema_id = SCHEMA_ID(@schema)";

		private const string Query = SelectList + " ORDER BY o.name, c.column_id";

		private const string QueryForSingleTable = SelectList + " AND o.name = @tableName ORDER BY c.column_id";

		private const string QueryForSingleColumn = SelectList + " AND o.name = @tableName AND c.name = @columnName";

		/// <summary>
		/// Maps a sys.types system_type_id to a SqlDbType. CLR types (240) and unknown codes come
		/// back as Udt.
		/// </summary>
		public static SqlDbType fromNativeType(byte systemTypeId)
		{
			switch (systemTypeId)
			{
				case 34: return SqlDbType.Image;
				case 35: return SqlDbType.Text;
				case 36: return SqlDbType.UniqueIdentifier;
				case 40: return SqlDbType.Date;
				case 41: return SqlDbType.Time;
				case 42: return SqlDbType.DateTime2;
				case 43: return SqlDbType.DateTimeOffset;
				case 48: return SqlDbType.TinyInt;
				case 52: return SqlDbType.SmallInt;
				case 56: return SqlDbType.Int;
				case 58: return SqlDbType.SmallDateTime;
				case 59: return SqlDbType.Real;
				case 60: return SqlDbType.Money;
				case 61: return SqlDbType.DateTime;
				case 62: return SqlDbType.Float;
				case 98: return SqlDbType.Variant;
				case 99: return SqlDbType.NText;
				case 104: return SqlDbType.Bit;
				case 106:
				case 108: return SqlDbType.Decimal;
				case 122: return SqlDbType.SmallMoney;
				case 127: return SqlDbType.BigInt;
				case 165: return SqlDbType.VarBinary;
				case 167: return SqlDbType.VarChar;
				case 173: return SqlDbType.Binary;
				case 175: return SqlDbType.Char;
				case 189: return SqlDbType.Timestamp;
				case 231: return SqlDbType.NVarChar;
				case 239: return SqlDbType.NChar;
				case 241: return SqlDbType.Xml;
				default: return SqlDbType.Udt;
			}
		}

		private static string GetTableName(IDataReader dr)
		{
			return dr.GetString(0);
		}

		/// <summary>
		/// Maps one sys.columns row; the ordinals follow SelectList.
		/// </summary>
		private static TableColumn Read(IDataReader dr)
		{
			byte systemTypeId = dr.GetByte(2);
			short maxLength = dr.GetInt16(3);
			byte precision = dr.GetByte(4);
			byte scale = dr.GetByte(5);

			TableColumn col = new TableColumn(dr.GetString(1).Trim())
			{
				IsNullable = !dr.IsDBNull(6) && dr.GetBoolean(6),
				Identity = !dr.IsDBNull(7) && dr.GetBoolean(7),
				Collation = dr.IsDBNull(8) ? null : dr.GetString(8),
				Type = fromNativeType(systemTypeId),
			};

			switch (col.Type)
			{
				case SqlDbType.SmallDateTime:
					if (TREAT_SMALLDATETIME_AS_UDT)
						col.Type = SqlDbType.Udt;
					break;
				case SqlDbType.DateTime2:
					// MsSqlScripter writes SmallDateTime as DATETIME2(0), so that is read back as
					// SmallDateTime; other scales stay DateTime2.
					if (scale == 0)
						col.Type = SqlDbType.SmallDateTime;
					else
						col.Scale = scale;
					break;
				case SqlDbType.Time:
				case SqlDbType.DateTimeOffset:
					col.Scale = scale;
					break;
				case SqlDbType.Decimal:
					col.Precision = precision;
					col.Scale = scale;
					break;
			}

			switch (col.Type)
			{
				case SqlDbType.NChar:
				case SqlDbType.NVarChar:
					// max_length counts bytes, two per character; -1 stands for MAX.
					col.Size = maxLength == -1 ? TableColumn.VarCharMax : maxLength / 2;
					break;
				case SqlDbType.Char:
				case SqlDbType.VarChar:
				case SqlDbType.Binary:
				case SqlDbType.VarBinary:
					col.Size = maxLength == -1 ? TableColumn.VarCharMax : maxLength;
					break;
				case SqlDbType.Text:
				case SqlDbType.NText:
				case SqlDbType.Image:
					// Their max_length is the size of the text pointer; the types have no limit.
					col.Size = TableColumn.VarCharMax;
					break;
			}

			string constraintName = dr.IsDBNull(9) ? null : dr.GetString(9);
			string definition = dr.IsDBNull(10) ? null : unwrapParentheses(dr.GetString(10));
			col.Default.ConstraintName = constraintName;
			col.Default.Type = recogniseDefault(definition);
			col.Default.RawValue = definition;
			col.Default.IsDefaultExpression = definition != null && definition.IndexOf('(') > 0;
			return col;
		}

		/// <summary>
		/// Recognises the defaults MsSqlScripter.getDefaultClause writes: 0, 1, 0x, company masks
		/// of repeated A, F or 0, GetDate(), NEWID(), NEWSEQUENTIALID() and ident_current('...').
		/// Anything else is None and stays in RawValue.
		/// </summary>
		private static DefaultValueType recogniseDefault(string definition)
		{
			if (string.IsNullOrEmpty(definition))
				return DefaultValueType.None;

			if (definition == "1")
				return DefaultValueType.One;
			if (definition[0] == '0' && definition.Length > 1 && (definition[1] == 'x' || definition[1] == 'X'))
			{
				string hex = definition.Substring(2);
				if (hex.Length == 0)
					return DefaultValueType.BinaryMaskZero;
				if (isRepeated(hex, 'A'))
					return DefaultValueType.CompanyMaskReadOnly;
				if (isRepeated(hex, 'F'))
					return DefaultValueType.CompanyMaskReadWrite;
				if (isRepeated(hex, '0'))
					return DefaultValueType.CompanyMaskNoAccess;
				return DefaultValueType.None;
			}
			if (definition[0] == '0')
			{
				// "0", "0.0" and the like are zero.
				foreach (char c in definition)
				{
					if (c != '0' && c != '.')
						return DefaultValueType.None;
				}
				return DefaultValueType.Zero;
			}
			if (definition.Equals("getdate()", StringComparison.OrdinalIgnoreCase))
				return DefaultValueType.CurrentDateTime;
			if (definition.Equals("newid()", StringComparison.OrdinalIgnoreCase))
				return DefaultValueType.NewUuid;
			if (definition.Equals("newsequentialid()", StringComparison.OrdinalIgnoreCase))
				return DefaultValueType.SequentialId;
			if (definition.StartsWith("ident_current(", StringComparison.OrdinalIgnoreCase))
				return DefaultValueType.IdentCurrent;
			return DefaultValueType.None;
		}

		private static bool isRepeated(string value, char c)
		{
			foreach (char v in value)
			{
				if (char.ToUpperInvariant(v) != c)
					return false;
			}
			return true;
		}

		/// <summary>
		/// SQL Server stores a default as "((0))" or "(getdate())"; the outer parentheses are
		/// removed while they enclose the whole text, so "(1)+(2)" stays as it is.
		/// </summary>
		internal static string unwrapParentheses(string definition)
		{
			string result = definition.Trim();
			while (result.Length >= 2 && result[0] == '(' && result[result.Length - 1] == ')' && closingParenthesisOfFirst(result) == result.Length - 1)
				result = result.Substring(1, result.Length - 2).Trim();
			return result;
		}

		/// <summary>
		/// Position of the parenthesis that closes the one at position 0; parentheses inside
		/// string literals are skipped. -1 when it is not closed.
		/// </summary>
		private static int closingParenthesisOfFirst(string text)
		{
			int depth = 0;
			bool inLiteral = false;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c == '\'')
					inLiteral = !inLiteral;
				else if (!inLiteral && c == '(')
					depth++;
				else if (!inLiteral && c == ')' && --depth == 0)
					return i;
			}
			return -1;
		}

		private static void AddParameters(DbAdapterBase adapter, IDbCommand command, string schemaName, string tableName = null, string columnName = null)
		{
			adapter.AddParameter(command, "@schema", schemaName);
			if (tableName != null)
				adapter.AddParameter(command, "@tableName", tableName);
			if (columnName != null)
				adapter.AddParameter(command, "@columnName", columnName);
		}

		/// <summary>
		/// Returns every table and view of the schema, keyed without regard to case, each with its
		/// columns in column_id order.
		/// </summary>
		public static IDictionary<string, Tuple<EntityType, List<TableColumn>>> LoadColumns(Func<DbAdapterBase> adapterSupplier, string schemaName)
		{
			SortedDictionary<string, Tuple<EntityType, List<TableColumn>>> result = new SortedDictionary<string, Tuple<EntityType, List<TableColumn>>>(StringComparer.OrdinalIgnoreCase);
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand cmd = adapter.createCommand())
			{
				cmd.CommandTimeout = MsSqlSchemaReader.SchemaReaderTimeout;
				cmd.CommandText = Query;
				AddParameters(adapter, cmd, schemaName);
				using (IDataReader dr = cmd.ExecuteReader())
				{
					string lastTableName = null;
					Tuple<EntityType, List<TableColumn>> entry = null;
					while (dr.Read())
					{
						string tableName = GetTableName(dr);
						// Rows arrive grouped by table, so the lookup runs only when the name changes.
						if (tableName != lastTableName)
						{
							if (!result.TryGetValue(tableName, out entry))
							{
								entry = Tuple.Create(GetEntityType(dr), new List<TableColumn>());
								result.Add(tableName, entry);
							}
							lastTableName = tableName;
						}
						entry.Item2.Add(Read(dr));
					}
				}
			}
			return result;
		}

		/// <summary>
		/// type stays Unknown when no row comes back, that is when the table does not exist.
		/// </summary>
		public static List<TableColumn> LoadColumns(Func<DbAdapterBase> adapterSupplier, string schemaName, string tableName, out EntityType type)
		{
			List<TableColumn> result = new List<TableColumn>();
			type = EntityType.Unknown;
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand cmd = adapter.createCommand())
			{
				cmd.CommandTimeout = MsSqlSchemaReader.SchemaReaderTimeout;
				cmd.CommandText = QueryForSingleTable;
				AddParameters(adapter, cmd, schemaName, tableName);
				using (IDataReader dr = cmd.ExecuteReader())
				{
					while (dr.Read())
					{
						type = GetEntityType(dr);
						result.Add(Read(dr));
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns null when the column is not found.
		/// </summary>
		public static TableColumn LoadSingleColumn(Func<DbAdapterBase> adapterSupplier, string schemaName, string tableName, string columnName)
		{
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand cmd = adapter.createCommand())
			{
				cmd.CommandTimeout = MsSqlSchemaReader.SchemaReaderTimeout;
				cmd.CommandText = QueryForSingleColumn;
				AddParameters(adapter, cmd, schemaName, tableName, columnName);
				using (IDataReader dr = cmd.ExecuteReader())
				{
					if (dr.Read())
						return Read(dr);
				}
			}
			return null;
		}

		/// <summary>
		/// sys.objects.type is char(2), so a view reads as "V ".
		/// </summary>
		private static EntityType GetEntityType(IDataReader dr)
		{
			return dr.GetString(11).Trim() == "V" ? EntityType.View : EntityType.Table;
		}
	}
}
