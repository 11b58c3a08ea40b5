/*
 * Turns the program's command objects and its column, index and default models into MySQL
 * statement text, as a single shared subclass of SqlScripterBase that overrides its quoting,
 * function-name, type-mapping and Script(...) hooks. Most Script overloads yield their statements
 * lazily, so text is built only as the caller enumerates, and some of them change the passed-in
 * index models while doing so. Column DDL runs through getColumnDefinition, which combines
 * scriptColumnDataType and getDefaultClause. Index DDL runs through scriptSingleIndex, which table
 * creation and index creation share. Type markers and index roles are written into COMMENT text,
 * such as sy_guid; or si_forFK;, and triggers are built by scriptCreateTrigger around a body from
 * ScriptTriggerDeclaration.
 */
using System;
using System.Data;
using System.Diagnostics.Contracts;
using System.Text;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Complex;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Utils;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.MySql.Commands;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Points.MySql
{
	/// <summary>
	/// The constructor is private, so Instance is the only object of this class. It holds no
	/// per-call state apart from read-only fields, which lets every caller share it.
	/// </summary>
	[Serializable]
	public sealed class MySqlScripter : SqlScripterBase
	{
		/// <summary>
		/// Starts with a space so it can be appended straight after a type name, as the CREATE
		/// DATABASE statement and the NChar, NVarChar and NText mappings do.
		/// </summary>
		public static readonly string UNICODE_CHARSET = " CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci";
		public static readonly string ASCII_CHARSET = " CHARACTER SET latin1 COLLATE latin1_general_ci";

		/// <summary>
		/// The single shared scripter. Commands call back into it, for example through getSQL(this)
		/// in Script(CmdCreateRecordStatusPartition).
		/// </summary>
		public static readonly MySqlScripter Instance = new MySqlScripter();

		private MySqlScripter() { }

		public override char getLiteralToCloseIdentifier()
		{
			return LiteralCloseIdentifier;
		}

		public override char getLiteralToOpenIdentifier()
		{
			return LiteralOpenIdentifier;
		}

		public override bool IsSupportMultiTableDeleteWithLimit()
		{
			return false;
		}

		protected override string DateTimeFormat
		{
			get => MySqlDateTimeFormat;
		}
		#region quoting

		/// <summary>
		/// ASCII letters, digits, '$' and '_' are accepted directly. Any other character below 128,
		/// such as a space, '-' or '.', returns false, so a name containing one must be quoted with
		/// backticks.
		/// </summary>
		public override bool isCharValidInUnquotedIdentifier(char c)
		{
			if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || c == '$' || c == '_' || (c >= 'A' && c <= 'Z'))
				return true;
			// According to MySQL documentation, any character can be used in unquoted identifier, except Unicode code points above U+FFFF (surrogate pairs for CLR (UTF-16))
			return c >= 128 && c <= 0xFFFF;
		}

		/// <summary>
		/// Null or blank input is returned unchanged. Only the first character is checked, so
		/// "Orders" becomes "`Orders`" while "`Orders`" is returned as it is.
		/// </summary>
		public override string quoteTable(string what)
		{
			if (string.IsNullOrWhiteSpace(what)) return what;
			if (what[0] != '`') return "`" + what + "`";
			return what;
		}

		public override string quoteDbObjectName(string what)
		{
			return quoteTable(what);
		}

		/// <summary>
		/// Same rule as quoteTable but with no blank check. An empty string fails on what[0] with
		/// IndexOutOfRangeException, and a null one with NullReferenceException.
		/// </summary>
		public override string quoteColumn(string what)
		{
			if (what[0] != '`') return "`" + what + "`";
			return what;
		}
		#endregion

		#region functions

		/// <summary>
		/// A hex literal with no digits, meaning a zero-length binary value. getDefaultClause uses
		/// it for BinaryMaskZero defaults, and binaryLiteral writes the same form for empty arrays.
		/// </summary>
		public override string EmptyBinaryString
		{
			get
			{
				return "X''";
			}
		}
		public override bool canApplyOrderByToUpdates()
		{
			return true;
		}

		public override string scriptLimitClauseIfApplicable(string limit)
		{
			return " LIMIT " + limit;
		}

		/// <summary>
		/// MySQL only accepts OFFSET after a LIMIT, so a missing page size is replaced by 10000000.
		/// Traces: (0, 0) gives an empty string, (50, 0) gives " LIMIT 50", and (0, 20) gives "
		/// LIMIT 10000000 OFFSET 20". Negative values count as missing.
		/// </summary>
		public override string getPagingClause(int pageSize, int offset = 0)
		{
			if (offset < 1 && pageSize < 1) return string.Empty;

			if (pageSize < 1) pageSize = 10000000;
			if (offset < 1) return " LIMIT " + pageSize;
			return " LIMIT " + pageSize + " OFFSET " + offset;
		}

		/// <summary>
		/// The result is either a bare function name that the caller follows with its own argument
		/// list, or a whole template with {0}, {1} and {2} placeholders for string.Format
		/// (BinaryIntersectionImplSql, Md5Generic, CStr, IdentCurrent, IdentReseed). Any other enum
		/// value falls through to the NotImplementedException.
		/// </summary>
		public override string getFunctionName(SqlFunction functionType, int i)
		{
			switch (functionType)
			{
				case SqlFunction.DataLength:
					return "LENGTH";
				case SqlFunction.StrLength:
					return "CHAR_LENGTH";
				case SqlFunction.Repeat:
					return "REPEAT";
				// binaryMaskTest and binaryMaskCopy are not MySQL built-ins, so the target
				// database has to define routines with these names.
				// Script(CmdAdjustMasksOnParents) also calls binaryMaskTest directly.
				case SqlFunction.BinaryMaskTest:
					return "binaryMaskTest";
				case SqlFunction.BinaryMaskCopy:
					return "binaryMaskCopy";
				// Company n lives in byte (n + 3) DIV 4 at bit shift 2 * ((n + 3) % 4). For
				// example, n = 1 gives byte 1 and shift 0, n = 2 gives byte 1 and shift 2, n = 4
				// gives byte 1 and shift 6, and n = 5 gives byte 2 and shift 0, so each byte holds
				// four companies.
				case SqlFunction.BinaryIntersectionImplSql:
					// {0} is the mask, {1} the source company and {2} the target company: the
					// target's two bits keep only what the source's bits also hold; a mask too short
					// to hold the target is returned as it is.
					return "CASE WHEN LENGTH({0}) >= ({2} + 3) DIV 4 THEN INSERT({0}, ({2} + 3) DIV 4, 1, CHAR(ASCII(SUBSTRING({0}, ({2} + 3) DIV 4, 1)) & ~((3 & ~("
						+ "CASE WHEN LENGTH({0}) >= ({1} + 3) DIV 4 THEN ASCII(SUBSTRING({0}, ({1} + 3) DIV 4, 1)) >> (2 * (({1} + 3) % 4)) ELSE 0 END"
						+ ")) << (2 * (({2} + 3) % 4))) USING binary)) ELSE {0} END";
				case SqlFunction.Concat:
					return "CONCAT";
				case SqlFunction.Greatest:
					return "GREATEST";
				case SqlFunction.Coalesce:
					return "COALESCE";
				case SqlFunction.UpperCase:
					return "UPPER";
				case SqlFunction.LowerCase:
					return "LOWER";
				case SqlFunction.Left:
					return "LEFT";
				case SqlFunction.Right:
					return "RIGHT";
				case SqlFunction.Md5:
					return "MD5";
				case SqlFunction.Hex:
					return "HEX";
				case SqlFunction.Md5Generic:
					// The argument is lowercased and converted to UTF-16LE before hashing, and the
					// hex digest is uppercased. Equal text therefore hashes the same whatever its
					// case or the column's character set.
					return "UPPER(MD5(CONVERT(LOWER({0}) USING utf16le)))";
				case SqlFunction.Crc32:
					return "CRC32";
				case SqlFunction.DatePartDay:
					return "DAYOFMONTH";
				case SqlFunction.DatePartHour:
					return "HOUR";
				case SqlFunction.DatePartMinute:
					return "MINUTE";
				case SqlFunction.DatePartMonth:
					return "MONTH";
				case SqlFunction.DatePartYear:
					return "YEAR";
				case SqlFunction.Replace:
					return "REPLACE";
				case SqlFunction.Substring:
					return "SUBSTRING";
				case SqlFunction.Char:
					return "CHAR";
				case SqlFunction.LTrim:
					return "LTRIM";
				case SqlFunction.RTrim:
					return "RTRIM";
				case SqlFunction.Ceil:
					return "CEILING";
				case SqlFunction.Round:
					return "ROUND";
				case SqlFunction.Floor:
					return "FLOOR";
				case SqlFunction.Abs:
					return "ABS";
				case SqlFunction.NullIf:
					return "NULLIF";
				case SqlFunction.IsNull:
					return "IFNULL";
				case SqlFunction.Count:
					return "COUNT";
				case SqlFunction.Max:
					return "MAX";
				case SqlFunction.Sum:
					return "SUM";
				case SqlFunction.Min:
					return "MIN";
				case SqlFunction.NewUid:
					return NewUuid;
				case SqlFunction.Now:
					return Now;
				case SqlFunction.CStr:
					return "CAST({0} AS CHAR)";
				case SqlFunction.IdentCurrent:
					// STRCMP compares the strings character by character, not as versions. For a
					// server reporting "5.7.30", '8' sorts above '5', so the AUTO_INCREMENT value
					// is read from information_schema, with 1 used when no row is found. Otherwise
					// ident_current('{0}') is called, which is not a MySQL built-in. {0} sits
					// inside quotes, so it must be the bare table name.
					return "SELECT IF(STRCMP('8.0.3', @@Version) > -1, (SELECT COALESCE((SELECT `AUTO_INCREMENT` FROM information_schema.tables WHERE table_schema = DATABASE() AND TABLE_NAME = '{0}' LIMIT 1), 1)), ident_current('{0}'))";
				case SqlFunction.IdentReseed:
					return "ALTER TABLE {0} AUTO_INCREMENT = {1}";

			}

			throw new NotImplementedException(GetType().Name + " lacks defintion for " + functionType + " function type");
		}

		/// <summary>
		/// Every integer type, Bit included, casts to SIGNED, and GUIDs cast to CHAR like the
		/// string types. Decimal, Float and any type not listed throw NotImplementedException.
		/// </summary>
		public override string getConvertTemplate(SqlDbType dbType)
		{
			switch (dbType)
			{
				case SqlDbType.Char:
				case SqlDbType.NChar:
				case SqlDbType.NVarChar:
				case SqlDbType.VarChar:
					return "CAST({0} AS CHAR)";
				case SqlDbType.BigInt:
				case SqlDbType.Bit:
				case SqlDbType.Int:
				case SqlDbType.SmallInt:
				case SqlDbType.TinyInt:
					return "CAST({0} AS SIGNED)";
				case SqlDbType.Time:
					return "CAST({0} AS TIME)";
				case SqlDbType.Date:
					return "CAST({0} AS DATE)";
				case SqlDbType.DateTime:
				case SqlDbType.DateTime2:
					return "CAST({0} AS DATETIME)";
				case SqlDbType.UniqueIdentifier:
					return "CAST({0} AS CHAR)";
				case SqlDbType.VarBinary:
					return "CAST({0} AS BINARY)";
			}
			throw new NotImplementedException("Not implemented in mysql scripter: cast to " + dbType);
		}

		/// <summary>
		/// DEFAULT(col) makes MySQL insert the column's declared default, so a value does not have
		/// to be written into the INSERT.
		/// </summary>
		public override string getDefaultValueForInsert(string columnName)
		{
			return "DEFAULT(" + quoteColumn(columnName) + ")";
		}

		/// <summary>
		/// Six fractional digits match the DATETIME(6) columns and the six 'f' digits in
		/// MySqlDateTimeFormat.
		/// </summary>
		public override string Now
		{
			get { return "NOW(6)"; }
		}

		public override string UtcNow
		{
			get
			{
				return "UTC_TIMESTAMP(6)";
			}
		}

		public override string NewUuid
		{
			get { return "UUID()"; }
		}

		/// <summary>
		/// True because MySQL puts joined tables straight after UPDATE (UPDATE a INNER JOIN b ...
		/// SET ...), which is the form Script(CmdCopyCompanyMasks) and
		/// Script(CmdAdjustMasksOnParents) write.
		/// </summary>
		public override bool areJoinedUpdateTablesBeforeSetClause()
		{
			return true;
		}

		public override string asc(string str)
		{
			return "ASCII(" + str + ")";
		}

		public override string @char(string str)
		{
			return "CHAR(" + str + ")";
		}

		/// <summary>
		/// One statement. Id uses ascii_bin, so keys are compared byte for byte and are
		/// case-sensitive, and the secondary key on ExpiresAtTime supports lookups by expiry time.
		/// </summary>
		public override IEnumerable<string> CreateDistributedCacheTable()
		{
			yield return "CREATE TABLE `DistributedCache` (`Id` varchar(449) CHARACTER SET ascii COLLATE ascii_bin NOT NULL,`AbsoluteExpiration` datetime(6) DEFAULT NULL,`ExpiresAtTime` datetime(6) NOT NULL,`SlidingExpirationInSeconds` bigint(20) DEFAULT NULL,`Value` longblob NOT NULL,PRIMARY KEY(`Id`),KEY `DistributedCache_ExpiresAtTime` (`ExpiresAtTime`))";
		}

		/// <summary>
		/// The type, nullability and AUTO_INCREMENT come from scriptColumnDataType, then DEFAULT is
		/// added, then mask markers are added to the comment. Trace: a non-nullable Bit column with
		/// a Zero default gives "TINYINT(1) NOT NULL DEFAULT 0 COMMENT 'sy_boolean;'".
		/// scriptDefault is passed through to getDefaultClause and decides whether raw defaults are
		/// kept.
		/// </summary>
		public override string getColumnDefinition(TableColumn col, string tableName, DefaultScriptingMethod scriptDefault = DefaultScriptingMethod.EnumOnlyDefault)
		{
			Contract.Requires(col != null);
			Contract.Requires(col.Type != SqlDbType.Variant);
			Contract.Requires(col.Type != SqlDbType.Xml);
			Contract.Requires(col.Type != SqlDbType.Timestamp);


			string commentToColumn;

			string res = scriptColumnDataType(col, out commentToColumn);

			string defaultClause = getDefaultClause(tableName, col, scriptDefault);
			// An identity column gets no DEFAULT clause even when one is modelled, so only
			// AUTO_INCREMENT supplies its values.
			if (!string.IsNullOrEmpty(defaultClause) && !(col.Identity))
			{
				res += " DEFAULT " + defaultClause;
			}

			// The DEFAULT text for mask defaults comes from getDefaultMask. The marker
			// additionally records in the column comment which of the three mask kinds was used.
			if (col.Default.Type == DefaultValueType.CompanyMaskNoAccess)
			{
				commentToColumn += "df_Mask00;";
			}
			if (col.Default.Type == DefaultValueType.CompanyMaskReadOnly)
			{
				commentToColumn += "df_MaskAA;";
			}
			if (col.Default.Type == DefaultValueType.CompanyMaskReadWrite)
			{
				commentToColumn += "df_MaskFF;";
			}

			if (commentToColumn != string.Empty)
				res += " COMMENT '" + commentToColumn + "'";
			return res;
		}

		/// <summary>
		/// Size -1 stands for the unbounded variant: NVarChar and VarChar become LONGTEXT, and
		/// VarBinary becomes LONGBLOB. The other sizes are inserted as they are. Types with no
		/// case, for example Variant and Xml, throw NotImplementedException. comment always starts
		/// as the empty string, so callers can append to it without checking for null.
		/// </summary>
		private static string scriptColumnDataType(TableColumn col, out string comment)
		{
			comment = string.Empty;

			string typeSignature;

			switch (col.Type)
			{
				case SqlDbType.Binary:
					typeSignature = $"BINARY({col.Size})";
					break;
				case SqlDbType.BigInt:
					typeSignature = "BIGINT";
					break;
				case SqlDbType.Bit:
					typeSignature = "TINYINT(1)";
					break;
				case SqlDbType.TinyInt:
					// SqlDbType.TinyInt is an unsigned byte, so UNSIGNED keeps its range of 0 to
					// 255.
					typeSignature = "TINYINT(8) UNSIGNED";
					break;
				case SqlDbType.Char:
					typeSignature = $"CHAR({col.Size}){ASCII_CHARSET}";
					break;
				case SqlDbType.SmallDateTime:
					typeSignature = "DATETIME";
					break;
				case SqlDbType.DateTime:
					typeSignature = "DATETIME(6)";
					break;
				case SqlDbType.DateTime2:
					// MySQL keeps at most six fractional digits, so a scale of 7 becomes
					// DATETIME(6), and a missing scale becomes DATETIME(0).
					var originalScale = col.Scale.GetValueOrDefault(0);
					var normalizedScale = Math.Min(originalScale, 6);
					typeSignature = $"DATETIME({normalizedScale})";
					break;
				case SqlDbType.Time:
					typeSignature = "TIME";
					break;
				case SqlDbType.Date:
					typeSignature = "DATE";
					break;
				case SqlDbType.Decimal:
					// A precision of zero or less falls back to 19. With no scale, DECIMAL(19) is
					// written, which MySQL treats as scale 0.
					var precision = col.Precision > 0 ? col.Precision : 19;
					typeSignature = col.Scale == null
						? $"DECIMAL({precision})"
						: $"DECIMAL({precision},{col.Scale})";
					break;
				// SqlDbType.Float is the 8-byte type and maps to DOUBLE, while the 4-byte Real
				// maps to MySQL's FLOAT.
				case SqlDbType.Float:
					typeSignature = "DOUBLE";
					break;
				case SqlDbType.Real:
					typeSignature = "FLOAT";
					break;
				case SqlDbType.Image:
					typeSignature = "MEDIUMBLOB";
					break;
				case SqlDbType.Int:
					typeSignature = "INT";
					break;
				case SqlDbType.NChar:
					typeSignature = $"CHAR({col.Size}) {UNICODE_CHARSET}";
					break;
				case SqlDbType.NText:
					typeSignature = "LONGTEXT " + UNICODE_CHARSET;
					break;
				case SqlDbType.NVarChar:
					typeSignature = col.Size == -1
							? "LONGTEXT " + UNICODE_CHARSET
							: $"VARCHAR({col.Size}) {UNICODE_CHARSET}";
					break;
				case SqlDbType.SmallInt:
					typeSignature = "SMALLINT";
					break;
				case SqlDbType.Text:
					typeSignature = "LONGTEXT" + ASCII_CHARSET;
					break;
				case SqlDbType.Timestamp:
					typeSignature = "TIMESTAMP(6)";
					break;
				case SqlDbType.UniqueIdentifier:
					// A process-wide switch picks the storage form of GUIDs. In both cases the
					// column is tagged sy_guid; below.
					typeSignature = MySqlMarkers.UseBinary16ForGuid
						? "BINARY(16)"
						: "CHAR(36) CHARACTER SET ascii";
					break;
				case SqlDbType.VarBinary:
					typeSignature = col.Size == -1
						? "LONGBLOB"
						: $"VARBINARY({col.Size})";
					break;
				case SqlDbType.VarChar:
					typeSignature = col.Size == -1
							? "LONGTEXT" + ASCII_CHARSET
							: $"VARCHAR({col.Size}){ASCII_CHARSET}";
					break;
				default:
					throw new NotImplementedException("MySqlScripter: There is no conversion from logical data type " + col.Type + " to MySql physical type");
			}

			//These must come after specific length, precision, collation settings:
			typeSignature += col.IsNullable ? " NULL" : " NOT NULL";

			// AUTO_INCREMENT comes after NULL/NOT NULL, following the ordering rule in the comment
			// above.
			if (col.Identity) typeSignature += " AUTO_INCREMENT";

			// These markers keep the logical type in the column comment when several logical types
			// share one MySQL type, for example Bit and TINYINT(1), or SmallDateTime and DateTime2
			// with DATETIME.
			if (SqlDbType.UniqueIdentifier == col.Type)
				comment += "sy_guid;";
			if (SqlDbType.Bit == col.Type)
				comment += "sy_boolean;";
			if (SqlDbType.SmallDateTime == col.Type)
				comment += "sy_smalldate;";
			if (col.Type == SqlDbType.DateTime2)
				comment += "sy_datetime2;";

			return typeSignature;
		}

		/// <summary>
		/// The table is joined to itself: each row with CompanyID = X gets CompanyMask copied from
		/// the row with the same primary-key values and CompanyID = -X. Trace for CompanyId 5:
		/// "UPDATE `T` u INNER JOIN `T` f ON u.`Id` = f.`Id` and f.`CompanyID` = -5 SET
		/// u.`CompanyMask` = f.`CompanyMask` WHERE u.`CompanyID` = 5".
		/// </summary>
		public override IEnumerable<string> Script(CmdCopyCompanyMasks cmd)
		{
			var sb = new StringBuilder("UPDATE ");
			sb.Append(quoteTable(cmd.table.Name)).Append(" u INNER JOIN ");
			sb.Append(quoteTable(cmd.table.Name)).Append(" f ON ");

			// A table with no primary key yields nothing, and the partly built builder is
			// discarded.
			var primaryKey = cmd.table.Indices.FirstOrDefault(i => i.IsPrimaryKey);
			if (primaryKey == null)
				yield break;

			foreach (var col in primaryKey.Columns)
			{
				sb.AppendFormat("u.{0} = f.{0} and ", quoteColumn(col.Name));
			}
			sb.AppendFormat("f.{0} = {1} ", quoteColumn("CompanyID"), -cmd.CompanyId);
			sb.AppendFormat("SET u.{0} = f.{0} ", quoteColumn("CompanyMask"));
			sb.AppendFormat("WHERE u.{0} = {1}", quoteColumn("CompanyID"), cmd.CompanyId);
			yield return sb.ToString();
		}

		/// <summary>
		/// Yields one statement for each unique index, skipping tables without a company mask,
		/// tables with a UsrCompanyID column, and indexes whose names end in NoteID. Each UPDATE
		/// pairs a parent row (p) with child rows (c) through the company relations table. A pair
		/// matches when the child has equal values in the index columns and either belongs to the
		/// viewer or its mask grants the viewer access. For each such pair, binaryMaskSub removes
		/// the viewer's bits from the parent mask.
		/// </summary>
		public override IEnumerable<string> Script(CmdAdjustMasksOnParents cmd)
		{
			string companyRelationTempTable = Model.ValrirexDb.CompanyRelationsTable.Name;
			foreach (var table in cmd.Tables)
			{
				if (!table.HasCompanyMask())
					continue;
				if (table.Columns.Any(c => c.Name == "UsrCompanyID"))
					continue;

				foreach (var index in table.Indices.Where(i => i.IsUnique))
				{
					if (index.Name.EndsWith("NoteID", StringComparison.OrdinalIgnoreCase))
						continue;

					var sb = new StringBuilder();
					// The relations table name is taken from the model and inserted without
					// quoting.
					sb.AppendFormat("UPDATE {0} p INNER JOIN {1} pc on (pc.Parent = p.{2})", quoteTable(table.Name), companyRelationTempTable, quoteColumn("CompanyID"));
					// With no companyId, every viewer in the relations table is processed.
					if (cmd.companyId.HasValue)
						sb.Append(" AND pc.Viewer = " + cmd.companyId.ToString());
					sb.AppendFormat(" INNER JOIN {0} c ON (pc.Child = c.{1}", quoteTable(table.Name), quoteColumn("CompanyID"));
					foreach (var ixCol in index.Columns.Where(c => !"CompanyID".Equals(c.Name)))
					{
						// NULL = NULL is not true in SQL, so nullable key columns also match when
						// both sides are NULL. Without this, rows with NULL key parts would never
						// pair.
						sb.AppendFormat(table.getColumnByName(ixCol.Name).IsNullable
							? " AND (p.{0} = c.{0} or c.{0} IS NULL and p.{0} IS NULL)"
							: " AND p.{0} = c.{0}", quoteColumn(ixCol.Name));
					}
					sb.AppendFormat(" AND (c.{0} = pc.Viewer OR binaryMaskTest(c.{1}, pc.Viewer, 2) = 1))", quoteColumn("CompanyID"), quoteColumn("CompanyMask"));
					sb.AppendFormat(" SET p.{0} = binaryMaskSub(p.{0}, pc.Viewer, 2) ", quoteColumn("CompanyMask"));
					sb.AppendFormat(" WHERE binaryMaskTest(p.{0}, pc.Viewer, 2) = 1", quoteColumn("CompanyMask"));

					// The builder is cleared and reused. The UPDATE is passed as one quoted string
					// argument to pp_ExecuteUntilZeroRows, and enquoteString escapes it into sb.
					string updateSql = sb.ToString();
					sb.Clear();
					sb.Append("CALL pp_ExecuteUntilZeroRows(");
					enquoteString(updateSql, ref sb, null);
					sb.Append(")");
					yield return sb.ToString();
				}
			}
		}

		/// <summary>
		/// Keeping the name (or passing no old name) uses MODIFY COLUMN. A new name uses CHANGE
		/// COLUMN, which renames and redefines in one statement, so the full definition is written
		/// in both cases.
		/// </summary>
		public override IEnumerable<string> Script(CmdColumnAlter cmd)
		{
			if (cmd.ColumnName == cmd.definition.Name || cmd.ColumnName == null)
				yield return $"ALTER TABLE {quoteTable(cmd.TableName)} MODIFY COLUMN {quoteColumn(cmd.definition.Name)} {getColumnDefinition(cmd.definition, cmd.TableName)}";
			else
				yield return $"ALTER TABLE {quoteTable(cmd.TableName)} CHANGE COLUMN {quoteColumn(cmd.ColumnName)} {quoteColumn(cmd.definition.Name)} {getColumnDefinition(cmd.definition, cmd.TableName)}";
		}

		public override IEnumerable<string> Script(CmdColumnDefaultDrop cmd)
		{
			yield return $"ALTER TABLE {quoteTable(cmd.TableName)} ALTER COLUMN {quoteColumn(cmd.ColumnName)} DROP DEFAULT";
		}

		public override IEnumerable<string> Script(CmdFillCompanyRelations cmd)
		{
			yield return "CALL pp_GetCompanyRelations()";
		}

		#endregion

		#region admin / versioning / ddl

		/// <summary>
		/// MySQL needs no database-level settings here, so nothing is scripted. The same holds for
		/// the Y-M-D date format command below.
		/// </summary>
		public override IEnumerable<string> Script(CmdDatabaseEnsureSettings cmd)
		{
			return Enumerable.Empty<string>();
		}

		/// <summary>
		/// PERSIST changes the global value and keeps it across restarts, but it does not affect
		/// sessions that are already open. The SESSION lines apply the same values to the current
		/// connection. A stats expiry of 0 makes information_schema report current AUTO_INCREMENT
		/// values, which the IdentCurrent template reads.
		/// </summary>
		public override IEnumerable<string> Script(CmdServerEnsureSettings cmd)
		{
			yield return "SET PERSIST information_schema_stats_expiry = 0;";
			yield return "SET SESSION information_schema_stats_expiry = 0;";
			yield return "SET PERSIST explicit_defaults_for_timestamp = 0;";
			yield return "SET SESSION explicit_defaults_for_timestamp = 0;";
		}

		public override IEnumerable<string> Script(CmdSetDateTimeFormatYmd cmd)
		{
			return Enumerable.Empty<string>();
		}

		/// <summary>
		/// Nothing is yielded for a missing table, a table without a DatabaseRecordStatus column,
		/// or a table that already has partitions. MySQL requires every unique key of a partitioned
		/// table to include the partitioning column, so each index lacking DatabaseRecordStatus is
		/// extended and rebuilt first. The ALTER TABLE ... PARTITION BY RANGE statement comes last.
		/// </summary>
		public override IEnumerable<string> Script(CmdCreateRecordStatusPartition cmd)
		{
			if (cmd.Table == null)
				yield break;
			if (!cmd.Table.HasDatabaseRecordStatus())
				yield break;
			if (cmd.Table.Partitions.Any())
				yield break;

			// The index models of cmd.Table are changed in place, and this happens while the
			// caller enumerates. An index that already has the column is skipped, so enumerating a
			// second time does not add it again.
			foreach (var i in cmd.Table.Indices)
			{
				if (!i.Columns.Any(c => c.Name.Equals("DatabaseRecordStatus", StringComparison.OrdinalIgnoreCase)))
				{
					i.Columns.Add(new TableIndexOnColumn("DatabaseRecordStatus"));

					// An AUTO_INCREMENT column must stay indexed, so a temporary copy named
					// "{name}_tmp" (for example IX_Orders_tmp) is created before the original is
					// dropped and re-created.
					if (i.Status == TableEntityStatus.IndexForMySqlAutoIncrement)
					{
						foreach (var cmdCreateIndex in new CmdIndexCreate(i.ShallowCopy(string.Format(TempIndexNameTemplate, i.Name)), cmd.Table).getSQL(this))
						{
							yield return cmdCreateIndex;
						}
					}

					foreach (var cmdDropIndex in new CmdIndexDrop(cmd.Table.Name, i).getSQL(this))
					{
						yield return cmdDropIndex;
					}

					foreach (var cmdCreateIndex in new CmdIndexCreate(i, cmd.Table).getSQL(this))
					{
						yield return cmdCreateIndex;
					}



					// The temporary index is removed only after the widened index exists again.
					if (i.Status == TableEntityStatus.IndexForMySqlAutoIncrement || i.Status == TableEntityStatus.IndexForMySqlForeignKey)
					{
						foreach (var cmdDropIndex in new CmdIndexDrop(cmd.Table.Name, i.ShallowCopy(string.Format(TempIndexNameTemplate, i.Name)))
							.getSQL(this))
						{
							yield return cmdDropIndex;
						}
					}
				}

			}

			var sb = new StringBuilder();
			// Rows with DatabaseRecordStatus below 1 (for example 0 or negative values) go to
			// Partition0, and all others (1, 5, ...) go to Partition1. The statement targets
			// cmd.AffectedTable, while the index work above uses cmd.Table.
			sb.AppendLine("ALTER TABLE " + quoteTable(cmd.AffectedTable) + " PARTITION BY RANGE(" + quoteColumn("DatabaseRecordStatus") + ")");
			sb.AppendLine("(");
			sb.AppendLine("PARTITION DatabaseRecordStatusPartition0 VALUES LESS THAN (1),");
			sb.AppendLine("PARTITION DatabaseRecordStatusPartition1 VALUES LESS THAN (MAXVALUE)");
			sb.AppendLine(")");
			yield return sb.ToString();
		}

		public override String GetTableName(CmdTableCreate cmd)
		{
			return cmd.Name;
		}

		public override IEnumerable<string> Script(CmdColumnDefaultCreate cmd)
		{
			// Zero default value can not be applied to DATETIME column, so the "ALTER COLUMN" command can not be used.
			if (cmd.Column.Type == SqlDbType.DateTime ||
				cmd.Column.Type == SqlDbType.DateTime2 ||
				cmd.Column.Type == SqlDbType.SmallDateTime ||
				cmd.Column.Type == SqlDbType.Timestamp ||
				cmd.Column.Type == SqlDbType.Date ||
				cmd.Column.Type == SqlDbType.Time)
			{
				yield return $"ALTER TABLE {quoteTable(cmd.TableName)} MODIFY {quoteColumn(cmd.Column.Name)} {getColumnDefinition(cmd.Column, cmd.TableName)}";
			}
			else
			{
				yield return $"ALTER TABLE {quoteTable(cmd.TableName)} ALTER COLUMN {quoteColumn(cmd.Column.Name)} SET DEFAULT {getDefaultClause(cmd.TableName, cmd.Column)}";
			}
		}

		public override IEnumerable<string> Script(CmdIndexDrop cmd)
		{
			yield return $"ALTER TABLE {quoteTable(cmd.TableName)} DROP INDEX {quoteColumn(cmd.IndexName)}";
		}

		/// <summary>
		/// Timestamp columns always get an auto-initializing, auto-updating default, even with
		/// NoDefault. Otherwise NoDefault gives null, and every other method maps col.Default.Type
		/// to a MySQL expression. Null means that no DEFAULT clause is written.
		/// </summary>
		public override string getDefaultClause(string tableName, TableColumn col, DefaultScriptingMethod discardRawValue = DefaultScriptingMethod.EnumOnlyDefault)
		{
			/*
			MysQL always generates timestamp columns with non-zero default value.
			https://mariadb.com/kb/en/library/timestamp/#automatic-initialization-and-updating
			https://dev.mysql.com/doc/refman/5.7/en/timestamp-initialization.html
			*/
			if (col.Type == SqlDbType.Timestamp)
				return "CURRENT_TIMESTAMP(6) ON UPDATE CURRENT_TIMESTAMP(6)";

			// Checked after the Timestamp branch, so that branch wins for timestamp columns.
			if (discardRawValue == DefaultScriptingMethod.NoDefault)
				return null;

			switch (col.Default.Type)
			{
				case DefaultValueType.Zero:
					return "0";
				case DefaultValueType.BinaryMaskZero:
					return EmptyBinaryString;
				case DefaultValueType.One:
					return "1";
				case DefaultValueType.CurrentDateTime:
					return col.Type == SqlDbType.SmallDateTime ? "CURRENT_TIMESTAMP" : "CURRENT_TIMESTAMP(6)";
				case DefaultValueType.CompanyMaskNoAccess:
				case DefaultValueType.CompanyMaskReadOnly:
				case DefaultValueType.CompanyMaskReadWrite:
					return getDefaultMask(col.Default);
				case DefaultValueType.IdentCurrent:
					// A marker value, not a real default. The trigger from
					// ScriptIdentTriggerDefinition looks for this value on insert and replaces it.
					return "0x7FFFFFFF";
				case DefaultValueType.NewUuid:
				case DefaultValueType.SequentialId:
					return "'00112233-4455-6677-8899-AABBCCDDEEFF'";
				case DefaultValueType.None:
					// A raw default is returned only for EnumOnlyDefault. Any other method other
					// than NoDefault gives null here, as does a blank RawValue.
					if(discardRawValue == DefaultScriptingMethod.EnumOnlyDefault && !string.IsNullOrWhiteSpace(col.Default.RawValue)) return col.Default.RawValue; 
					return null;
				default:
					throw new NotImplementedException("Unable to find mySQL expression for default " + col.Default);
			}
		}

		/// <summary>
		/// The interval enum name is written as it is, for example "Date_Add(d, INTERVAL 3 Day)".
		/// MySQL unit names are case-insensitive, so the names must match MySQL's unit names.
		/// </summary>
		public override string dateAdd(string date, string cnt, SqlDateInterval interval)
		{
			return $"Date_Add({date}, INTERVAL {cnt} {interval})";
		}

		public override SqlDialect Dialect => SqlDialect.MySql;

		public override string selectDbmsVersion => "SELECT @@version";
		public override string selectDbmsHostName => "SELECT @@hostname";
		public override string selectDbmsPort => "SELECT @@port";

		// Since MySQL does not have a way to differentiate user created database and a system one,
		// all checks for databaseness will have to be implemented as separate queries. 
		public override string selectDatabaseNames => "SHOW DATABASES";
		/// <summary>
		/// Rows with a null component name or type are reported as 'Application' and 'P'.
		/// selectDatabaseVersionOld reads the older schema, where the name is in `Type`.
		/// </summary>
		public override string selectDatabaseVersion => "SELECT COALESCE(`ComponentName`, 'Application'), COALESCE(`ComponentType`, 'P'), `Version`, `Hash` FROM `Version`";
		public override string selectDatabaseVersionOld => "SELECT `Type`, 'P', `Version`, `Hash` FROM `Version`";

		/// <summary>
		/// Views have a NULL Engine in information_schema.tables, so this filter keeps base tables
		/// only.
		/// </summary>
		public override string selectTables => "SELECT TABLE_NAME FROM information_schema.tables WHERE table_schema = DATABASE() AND `Engine` IS NOT NULL ORDER BY 1";
		public override string selectViews => "SELECT TABLE_NAME FROM information_schema.tables WHERE table_schema = DATABASE() AND `TABLE_TYPE` = 'VIEW' ORDER BY 1";

		/// <summary>
		/// {0} and {1} are formatted in as they are, so the caller must supply already quoted
		/// literals or parameter names.
		/// </summary>
		public override string selectOneIfTableHasColumn => "SELECT 1 FROM information_schema.`COLUMNS` WHERE `table_schema` = DATABASE() AND `table_name` = {0} AND `column_name` = {1}";

		/// <summary>
		/// There actually does not exist a way to check if file is attached to the server, since there are no database files.
		/// Specifying the name of the database as a parameter would allow to check if database exists in the cluster, and behave accordingly.
		/// </summary>
		public override string selectDataserverFiles => selectDatabaseNames;

		/// <summary>
		/// Gives the new schema the utf8mb4 character set and utf8mb4_unicode_ci collation as
		/// defaults for its tables.
		/// </summary>
		public override IEnumerable<string> Script(CmdDatabaseCreate cmd)
		{
			yield return "CREATE DATABASE " + quoteColumn(cmd.dbName) + " DEFAULT " + UNICODE_CHARSET;
		}

		public override IEnumerable<string> Script(CmdDatabaseDrop cmd)
		{
			yield return "DROP DATABASE " + quoteColumn(cmd.dbName);
		}

		public override IEnumerable<string> Script(CmdColumnDrop cmd)
		{
			yield return $"ALTER TABLE {quoteTable(cmd.TableName)} DROP {quoteColumn(cmd.Name)}";
		}

		/// <summary>
		/// Built as a list, not lazily. If the new column's default is IdentCurrent, the drop and
		/// create statements for its insert trigger follow the ADD COLUMN. cmd.DefaultsCreation
		/// controls which defaults are scripted.
		/// </summary>
		public override IEnumerable<string> Script(CmdColumnCreate cmd, TableHeader table, Version dbmsVersion)
		{
			var sql = new List<string>();

			var addStr = $"ALTER TABLE {quoteTable(table.Name)} ADD COLUMN {quoteColumn(cmd.definition.Name)} {getColumnDefinition(cmd.definition, table.Name, cmd.DefaultsCreation)}";
			sql.Add(addStr);
			if (cmd.definition.Default.Type == DefaultValueType.IdentCurrent)
			{
				sql.AddRange(ScriptIdentTrigger(dbmsVersion, table.Name, cmd.definition.Name));
			}
			return sql;
		}

		/// <summary>
		/// A trigger counts as old when its name has the ident-trigger prefix and its body still
		/// contains " ident_current(". ScriptIdentTriggerDefinition writes its body through
		/// SmartIdentCurrent.
		/// </summary>
		internal bool IsOldIdentTrigger(Model.Native.Trigger trigger)
		{
			return trigger.Name.StartsWith(IDENT_TRIGGER_PREFIX) && trigger.Declaration.Contains(OLD_IDENT_TRIGGER_MARK);
		}

		/// <summary>
		/// The trigger for table Orders is named trig_bi_Orders. Dropping it first with IF EXISTS
		/// lets the CREATE succeed whether or not an earlier trigger exists.
		/// </summary>
		private IEnumerable<string> ScriptIdentTrigger(Version dbmsVersion, string tableName, string columnName)
		{
			string triggerName = IDENT_TRIGGER_PREFIX + tableName;
			yield return scriptDropTrigger(triggerName);
			var customDeclaration = ScriptIdentTriggerDefinition(dbmsVersion, tableName, columnName);
			yield return scriptCreateTrigger(triggerName, TriggeringAction.Insert, tableName, customDeclaration);
		}

		/// <summary>
		/// Only an inserted value equal to the 0x7FFFFFFF default is replaced. Values supplied
		/// explicitly pass through. The comparison is numeric, so the hex digits' case does not
		/// matter.
		/// </summary>
		internal string ScriptIdentTriggerDefinition(Version dbmsVersion, string tableName, string columnName)
		{
			return $"IF new.{quoteColumn(columnName)} = 0x7FFFFFff THEN SET new.{quoteColumn(columnName)} = {MySqlVersionRelatedUtils.SmartIdentCurrent(tableName, dbmsVersion)}; END IF;";
		}

		internal IEnumerable<string> Script(CmdCreateIndentTrigger cmd, Version dbmsVersion)
		{
			return ScriptIdentTrigger(dbmsVersion, cmd.TableName, cmd.ColumnName);
		}

		/// <summary>
		/// Columns and then indexes are written as comma-separated lines of one CREATE [TEMPORARY]
		/// TABLE statement. identCurrentColumn keeps the last column with an IdentCurrent default.
		/// Its trigger is yielded after the CREATE because a trigger needs its table to exist.
		/// </summary>
		public override IEnumerable<string> Script(CmdTableCreate cmd, Version dbmsVersion)
		{
			string identCurrentColumn = null;
			var sb = new StringBuilder("CREATE ");

			if (cmd.IsTemporary) sb.Append("TEMPORARY ");

			sb.Append("TABLE ").Append(quoteTable(GetTableName(cmd))).Append(" (").Append(Environment.NewLine);

			// One flag covers both loops, so the first index after the columns also gets a
			// separating comma.
			bool comma = false;
			foreach (var col in cmd.Columns)
			{
				if (comma) sb.Append(", ").Append(Environment.NewLine);
				else comma = true;
				sb.Append("  ");

				sb.Append(quoteColumn(col.Name)).Append(" ").Append(getColumnDefinition(col, cmd.Name));

				if (col.Default.Type == DefaultValueType.IdentCurrent)
				{
					identCurrentColumn = col.Name;
				}
			}

			foreach (var index in cmd.Indices)
			{
				if (comma) sb.Append(", ").Append(Environment.NewLine);
				else comma = true;
				sb.Append("  ");

				scriptSingleIndex(sb, index, cmd.Columns, cmd.Name);
			}

			sb.Append(")");

			yield return sb.ToString();

			// No IdentCurrent column means no trigger statements.
			if (identCurrentColumn == null) yield break;

			foreach (var script in ScriptIdentTrigger(dbmsVersion, cmd.Name, identCurrentColumn))
			{
				yield return script;
			}
		}

		public string scriptDropTrigger(string trigName)
		{
			return "DROP TRIGGER IF EXISTS " + quoteColumn(trigName);
		}

		/// <summary>
		/// Every trigger is BEFORE. An action outside the three cases adds no event keyword. The
		/// body comes from ScriptTriggerDeclaration, so it is always wrapped in the labelled BEGIN
		/// ... END.
		/// </summary>
		public string scriptCreateTrigger(string trigName, TriggeringAction action, string tableName, string definition)
		{
			var sb = new StringBuilder("CREATE TRIGGER ");
			sb.Append(quoteColumn(trigName));
			sb.Append(" BEFORE ");
			switch (action)
			{
				case TriggeringAction.Insert:
					sb.Append("INSERT");
					break;
				case TriggeringAction.Update:
					sb.Append("UPDATE");
					break;
				case TriggeringAction.Delete:
					sb.Append("DELETE");
					break;
			}
			sb.Append(" ON ");
			sb.Append(quoteTable(tableName));
			sb.AppendLine(" FOR EACH ROW");
			sb.Append(ScriptTriggerDeclaration(action, definition));
			return sb.ToString();
		}

		/// <summary>
		/// The label lets the body exit early with LEAVE TriggerStart.
		/// Script(CmdMultiFkTriggerCreate) writes that label name directly in its guards, so the
		/// two must stay the same.
		/// </summary>
		public string ScriptTriggerDeclaration(TriggeringAction action, string definition)
		{
			const string TriggerLabel = "TriggerStart";

			var sb = new StringBuilder();

			sb.Append(TriggerLabel).AppendLine(": BEGIN");
			// DML triggers must be disabled when MySql executes scripts from its dump files
			// Switching off the referential integrity system variable looks similar to what
			// it does in these scripts
			if (action != TriggeringAction.Insert)
			{
				// Insert triggers are not given this guard and still run when FOREIGN_KEY_CHECKS
				// is 0.
				sb.Append("IF @@FOREIGN_KEY_CHECKS = 0 THEN LEAVE ").Append(TriggerLabel).AppendLine("; END IF;");
			}
			sb.AppendLine(definition);
			sb.Append("END");
			return sb.ToString();
		}

		/// <summary>
		/// MySQL limits identifiers to 64 characters, so longer index and constraint names are cut
		/// to their first 64 characters.
		/// </summary>
		private static string cutLongObjectName(string longName)
		{
			if (longName.Length <= 64)
				return longName;
			return longName.Substring(0, 64);
		}

		/// <summary>
		/// Foreign keys are enforced by BEFORE UPDATE and BEFORE DELETE triggers on the referenced
		/// table. The first pass decides, per action, whether the trigger must change (a key is
		/// being created or dropped) and which existing trigger it replaces. The existing trigger
		/// is dropped, and the body is rebuilt from the keys being created or kept. A trigger body
		/// whose action needs no change is not rebuilt at all.
		/// </summary>
		public override IEnumerable<string> Script(CmdMultiFkTriggerCreate cmd)
		{
			var referencedTablePk = cmd.referencedTable.GetPrimaryKey();

			bool updateTriggerNeedsChange = false;
			bool deleteTriggerNeedsChange = false;
			string updateExistingTriggerName = null;

			string deleteExistingTriggerName = null;
			foreach (var info in cmd.ForeignKeys)
			{
				// Drop counts as both added and kept: it forces a rebuild and also names the
				// existing trigger to remove. '&' on two bools gives the same result as '&&' here.
				var action = getTriggeringAction(info.Key.implementation.Value);
				var beingAdded = info.NeededAction == ForeignKeyBeingAdjusted.Action.Create
								|| info.NeededAction == ForeignKeyBeingAdjusted.Action.Drop;
				var beingKept = info.NeededAction == ForeignKeyBeingAdjusted.Action.Keep
								|| info.NeededAction == ForeignKeyBeingAdjusted.Action.Drop;
				if (action == TriggeringAction.Delete & beingAdded)
					deleteTriggerNeedsChange = true;
				if (action == TriggeringAction.Delete & beingKept)
					deleteExistingTriggerName = info.Key.backingTriggerName;
				if (action == TriggeringAction.Update & beingAdded)
					updateTriggerNeedsChange = true;
				if (action == TriggeringAction.Update & beingKept)
					updateExistingTriggerName = info.Key.backingTriggerName;
			}

			// If every key for an action is Keep, nothing is emitted for that action, because the
			// body loop below skips it too.
			if ((deleteExistingTriggerName != null & deleteTriggerNeedsChange))
				yield return scriptDropNonTable(EntityType.Trigger, deleteExistingTriggerName);
			if ((updateExistingTriggerName != null & updateTriggerNeedsChange))
				yield return scriptDropNonTable(EntityType.Trigger, updateExistingTriggerName);

			// Keys of the soft-delete kind compare the deleted-mark column of the referenced
			// table, preferring DeletedDatabaseRecord over UsrDeletedDatabaseRecord.
			var deleteMarkColumn = cmd.referencedTable.HasDatabaseDeletedRecord()
				? "DeletedDatabaseRecord"
				: cmd.referencedTable.HasUsrDatabaseDeletedRecord()
					? "UsrDeletedDatabaseRecord"
					: null;

            var beforeUpdate = new StringBuilder();
            var beforeDelete = new StringBuilder();
            // Both arrays are indexed by triggerIndex: 1 when the implementation is exactly
            // ReferredHasCompanyMask, 0 otherwise. They make sure the soft-delete guard and the
            // pp_GetMatrix call are written once per index value, not once per key.
            bool[] hasDeleteMark = new[] { false, false };
            bool[] scriptedMatrix = new[] { false, false };
			foreach (var fkInfo in cmd.ForeignKeys.Where(fk => fk.NeededAction == ForeignKeyBeingAdjusted.Action.Create ||
				fk.NeededAction == ForeignKeyBeingAdjusted.Action.Keep))
			{
				var fk = fkInfo.Key;
				var parentTable = fkInfo.ParentTable;
				var triggerType = fk.implementation.Value;

				var triggeringAction = getTriggeringAction(triggerType);
				if (triggeringAction == TriggeringAction.Update && updateTriggerNeedsChange == false) continue;
				if (triggeringAction == TriggeringAction.Delete && deleteTriggerNeedsChange == false) continue;

                int triggerIndex = triggerType == TableForeignKey.Implementation.ReferredHasCompanyMask ? 1 : 0;
                // The WHEN expression for some reason can not be used in MySQL trigger.
                // Therefore the conditions are checked at the beginning of the trigger body.
                StringBuilder sbTrigger = triggeringAction == TriggeringAction.Delete
                    ? beforeDelete
                    : beforeUpdate;
                var needMatrix = triggerType.HasFlag(TableForeignKey.Implementation.ReferredHasCompanyMask) && cmd.referencedTable.HasCompanyMask();
                // The trigger leaves early unless the row moves from not deleted (0) to deleted
                // (1) with an unchanged primary key. Only marking a row deleted runs the checks,
                // so an update from 0 to 1 on the same key is checked, while an update from 1 to 1
                // is not.
                if (triggerType.HasFlag(TableForeignKey.Implementation.ReferredHasDeletedColumn) && !hasDeleteMark[triggerIndex])
                {
                    if (sbTrigger.Length > 0) sbTrigger.AppendLine();
                    sbTrigger.Append("IF ");
                    sbTrigger.AppendFormat("old.{0} <> 0 OR new.{0} <> 1", quoteColumn(deleteMarkColumn));
                    foreach (var col in referencedTablePk.Columns)
                    {
                        sbTrigger.AppendFormat(" OR old.{0} <> new.{0}", quoteColumn(col.Name));
                    }
                    sbTrigger.AppendFormat(" THEN LEAVE {0}; END IF;", "TriggerStart");
                    hasDeleteMark[triggerIndex] = true;
                }
                // The procedure is called with the deleted row's company and mask. The EXISTS
                // check below cross-joins a table named matrix and matches t.CompanyID against
                // m.CompanyID, so the procedure has to fill that table first.
                if (needMatrix && !scriptedMatrix[triggerIndex])
                {
                    if (sbTrigger.Length > 0) sbTrigger.AppendLine();
                    sbTrigger.AppendFormat("CALL pp_GetMatrix(old.{0}, old.{1});", quoteColumn("CompanyID"), quoteColumn("CompanyMask"));
                    scriptedMatrix[triggerIndex] = true;
                }
                // Each key adds one check: if a referencing row (t) still points to the old key
                // values, SQLSTATE '45000' is raised with the message "`Child` exists for this
                // `Referenced`", which aborts the update or delete.
                sbTrigger.AppendLine();
                sbTrigger.Append("IF 1 = EXISTS (SELECT 1 FROM ");
                sbTrigger.Append(quoteColumn(fk.ParentTable));
                sbTrigger.Append(needMatrix ? " t CROSS JOIN matrix m WHERE " : " t WHERE ");

                var isFirst = true;
                foreach (var colPair in fk.Columns)
                {
                    // A CompanyID-to-CompanyID pair is left out of the column match and handled
                    // separately below, through the matrix or old.CompanyID, and only when both
                    // tables have a CompanyID.
                    if (colPair.Item1.Equals("CompanyID", StringComparison.OrdinalIgnoreCase) &&
                        colPair.Item2.Equals("CompanyID", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!isFirst)
                        sbTrigger.Append(" AND ");
                    else
                        isFirst = false;
                    sbTrigger.Append("t.").Append(quoteColumn(colPair.Item1));
                    sbTrigger.Append(" = old.").Append(quoteColumn(colPair.Item2));
                }
                if (parentTable.HasCompanyId() && cmd.referencedTable.HasCompanyId())
                {
                    sbTrigger.AppendFormat(needMatrix ? " AND t.{0} = m.{0}" : " AND t.{0} = old.{0}", quoteColumn("CompanyID"));
                }
                // Referencing rows already marked deleted do not block the change.
                if (parentTable.HasDatabaseDeletedRecord())
                {
                    sbTrigger.Append(" AND t.").Append(quoteColumn("DeletedDatabaseRecord")).Append(" = 0");
                }
                else if (parentTable.HasUsrDatabaseDeletedRecord())
                {
                    sbTrigger.Append(" AND t.").Append(quoteColumn("UsrDeletedDatabaseRecord")).Append(" = 0");
                }
                sbTrigger.Append(") THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '");
                sbTrigger.AppendFormat("{0} exists for this {1}", quoteColumn(fk.ParentTable), quoteColumn(cmd.referencedTable.Name));
                sbTrigger.Append("'; END IF;");
            }
            // Each non-empty body gives a drop and create of a fixed name, for example
            // Orders_triggers_bu and Orders_triggers_bd for the table Orders.
            if (beforeUpdate.Length > 0)
            {
                string triggerName = composeTriggerName(cmd.referencedTable.Name, TriggeringAction.Update);
                yield return scriptDropTrigger(triggerName);
                yield return scriptCreateTrigger(triggerName, TriggeringAction.Update, cmd.referencedTable.Name, beforeUpdate.ToString());
            }
            if (beforeDelete.Length > 0)
            {
                string triggerName = composeTriggerName(cmd.referencedTable.Name, TriggeringAction.Delete);
                yield return scriptDropTrigger(triggerName);
                yield return scriptCreateTrigger(triggerName, TriggeringAction.Delete, cmd.referencedTable.Name, beforeDelete.ToString());
            }
		}

		/// <summary>
		/// Suffixes _bu, _bd and _bi mark before-update, before-delete and before-insert. Any other
		/// action throws InvalidOperationException.
		/// </summary>
		private static string composeTriggerName(string refTableName, TriggeringAction action)
		{
			if (action == TriggeringAction.Update)
				return refTableName + "_triggers_bu";
			else if (action == TriggeringAction.Delete)
				return refTableName + "_triggers_bd";
			else if (action == TriggeringAction.Insert)
				return refTableName + "_triggers_bi";
			else
				throw new InvalidOperationException("Invalid triggering action type: " + action);
		}

		/// <summary>
		/// A key whose implementation has the ReferredHasDeletedColumn flag is enforced on UPDATE
		/// (the soft delete sets the mark). All others are enforced on DELETE.
		/// </summary>
		private static TriggeringAction getTriggeringAction(TableForeignKey.Implementation triggerType)
		{
			return triggerType.HasFlag(TableForeignKey.Implementation.ReferredHasDeletedColumn)
			? TriggeringAction.Update
				: TriggeringAction.Delete;
		}

		public override IEnumerable<string> Script(CmdForeignKeyDrop cmd)
		{
			yield return $"ALTER TABLE {quoteTable(cmd.ParentTable)} DROP FOREIGN KEY {quoteColumn(cmd.KeyName)}";
		}

		#endregion

		/// <summary>
		/// On a partitioned table with a DatabaseRecordStatus column, that column is appended to
		/// cmd.Index itself before scripting. MySQL requires every unique key of a partitioned
		/// table to contain the partitioning column.
		/// </summary>
		public override IEnumerable<string> Script(CmdIndexCreate cmd)
		{
			if (cmd.TableHasPartitions)
			{
				if (cmd.TableHasDatabaseRecordStatusColumn())
				{
					if (!cmd.Index.Columns.Any(c => c.Name.Equals("DatabaseRecordStatus", StringComparison.OrdinalIgnoreCase)))
					{
						cmd.Index.Columns.Add(new TableIndexOnColumn("DatabaseRecordStatus"));

					}
				}
			}


			var sb = new StringBuilder();
			sb.Append("ALTER TABLE ").Append(quoteTable(cmd.TableName));
			sb.Append(" ADD ");
			scriptSingleIndex(sb, cmd.Index, cmd.Columns, cmd.TableName);

			yield return sb.ToString();
		}

		/// <summary>
		/// Appends one index definition to sb, without a leading ALTER or comma, so that CREATE
		/// TABLE and ALTER TABLE ADD can share it. A null index name is replaced by "UX_" or "IX_",
		/// then the table name, then the hash code of the index's column collection.
		/// </summary>
		public void scriptSingleIndex(StringBuilder sb, TableIndex index, IEnumerable<TableColumn> columns, string tableName)
		{

			string indexType = index.IsUnique ? "UNIQUE KEY " : "KEY ";
			string name = index.Name ?? $"{(index.IsUnique ? "UX" : "IX")}_{tableName}_{index.Columns.GetHashCode()}";
			// columns is materialized once, because Single is called on it for every index column
			// below. Only when columns are given does IsPrimaryKey turn the index into an unnamed
			// PRIMARY KEY, after AdjustIndex has run.
			if (columns != null)
			{
				columns = columns.ToArray();
				SchemaTransformerMySql.AdjustIndex(index, columns);
				if (index.IsPrimaryKey)
				{
					indexType = "PRIMARY KEY ";
					name = null;
				}
			}

			// FULLTEXT replaces any type chosen above, and the name is kept.
			if (index.IsFullText)
				indexType = "FULLTEXT ";

			sb.Append(indexType);
			// Null only in the primary-key case, because MySQL primary keys take no name.
			if (name != null) // not for primary key
				sb.Append(quoteColumn(cutLongObjectName(name)));

			sb.Append("(");
			for (int iCol = 0; iCol < index.Columns.Count; iCol++)
			{
				TableIndexOnColumn ixCol = index.Columns[iCol];
				if (iCol > 0)
					sb.Append(", ");

				int length = 0;
				bool lengthIsMandatory = false;

				sb.Append(quoteColumn(ixCol.Name));
				if (columns != null)
				{
					// Single throws if the index column is missing from columns or matches more
					// than one of them, ignoring case.
					TableColumn dataColumn = columns.Single(c => c.Name.Equals(ixCol.Name, StringComparison.OrdinalIgnoreCase));
					if (dataColumn.Type == SqlDbType.NChar || dataColumn.Type == SqlDbType.NVarChar)
						length = 191;
					if (dataColumn.Type == SqlDbType.Char || dataColumn.Type == SqlDbType.VarChar)
						length = 767;
					// The type-based prefix is required only when the column is longer than it or
					// unbounded. Traces: NVarChar(255) needs (191), NVarChar(100) needs none, and
					// VarChar(-1) needs (767).
					lengthIsMandatory = (length > 0 && (length < dataColumn.Size || dataColumn.Size == -1));
				}
				// Traces: NVarChar(500) with Width 50 gives (50), with Width 300 it gives (191),
				// and an Int column with Width 10 gives (10), because its type-based length is 0.
				if (!index.IsFullText && (ixCol.Width > 0 || lengthIsMandatory))
				{
					// An explicit index width is used when no type-based prefix length was set or
					// when it is shorter than that length.
					if (ixCol.Width > 0 && (length <= 0 || ixCol.Width < length))
						length = ixCol.Width;

					sb.Append("(").Append(length).Append(")");
				}

				// FULLTEXT parts get neither a prefix length nor a sort direction.
				if (!index.IsFullText)
					sb.Append(ixCol.IsDesc ? " DESC" : " ASC");
			}
			sb.Append(")");

			// The index's role is stored as a marker in its COMMENT, following the column-comment
			// convention, for example "si_autoincr;".
			var comment = string.Empty;
			if (index.Status == TableEntityStatus.IndexForMySqlForeignKey)
				comment += "si_forFK;";
			if (index.Status == TableEntityStatus.IndexForMySqlAutoIncrement)
				comment += "si_autoincr;";
			if (index.Status == TableEntityStatus.IndexTemporaryForUpdates)
				comment += "si_tempUpd;";
			if (!string.IsNullOrEmpty(comment))
				sb.Append(" COMMENT '").Append(comment).Append("'");
		}

		public override IEnumerable<string> Script(CmdTableDrop cmd)
		{
			string temp = cmd.IsTemporary ? "TEMPORARY " : string.Empty;
			yield return "DROP " + temp + "TABLE " + quoteTable(cmd.Name);
		}

		public override IEnumerable<string> Script(CmdTruncate cmd)
		{
			yield return "TRUNCATE TABLE " + quoteTable(cmd.TableName);
		}

		public override IEnumerable<string> Script(CmdTableRename cmd)
		{
			yield return $"RENAME TABLE {quoteTable(cmd.Name)} TO {quoteTable(cmd.NewName)}";
		}

		/// <summary>
		/// The trailing space lets callers join the keyword directly to "IF EXISTS" or the name.
		/// Other entity types hit Contract.Assert and return "??? ".
		/// </summary>
		private string getNonEntityName(EntityType et)
		{
			switch (et)
			{
				case EntityType.View:
					return "VIEW ";
				case EntityType.Function:
					return "FUNCTION ";
				case EntityType.Procedure:
					return "PROCEDURE ";
				case EntityType.Trigger:
					return "TRIGGER ";
				default:
					Contract.Assert(false);
					return "??? ";
			}
		}

		/// <summary>
		/// A definition written for another dialect throws InvalidOperationException. Each object
		/// is first dropped with IF EXISTS and then created, so re-running the script replaces it.
		/// </summary>
		public override IEnumerable<string> Script(CmdNonTableCreate cmd)
		{
			var entity = cmd.Entity;
			if (entity.Dialect != Dialect)
				throw new InvalidOperationException("Trying to create a non-table with definition on a different dialect");
			string objectType = getNonEntityName(entity.Type);

			yield return "DROP " + objectType + "IF EXISTS " + quoteTable(entity.Name);

			// Trigger entities are always scripted as BEFORE INSERT on trigger.RelatedTable, with
			// their declaration wrapped by ScriptTriggerDeclaration.
			if (entity is Model.Native.Trigger trigger)
			{
				yield return scriptCreateTrigger(entity.Name, TriggeringAction.Insert, trigger.RelatedTable,
					trigger.Declaration);
				yield break;
			}

			// we know that entity type is view/function/procedure
			var sb = new StringBuilder();

			sb.Append("CREATE ").Append(objectType).Append(quoteTable(entity.Name));

			// Only views need AS. For functions and procedures the declaration follows the name
			// directly, so it must start with the parameter list.
			if (entity.Type == EntityType.View)
			{
				sb.Append(" AS ");
			}
			sb.Append(entity.Declaration);

			yield return sb.ToString();
		}

		public override IEnumerable<string> Script(CmdNonTableDrop cmd)
		{
			yield return scriptDropNonTable(cmd.entityType, cmd.entityName);
		}

		private string scriptDropNonTable(EntityType entType, string name)
		{
			return "DROP " + getNonEntityName(entType) + "IF EXISTS " + quoteColumn(name);
		}

		/// <summary>
		/// Item1 of each pair is a referencing column and Item2 the referenced column. Both lists
		/// are written in the same order, so the pairs line up, and the constraint name is cut to
		/// 64 characters.
		/// </summary>
		public override IEnumerable<string> Script(CmdForeignKeyCreate cmd)
		{
			var sb = new StringBuilder("ALTER TABLE ").Append(quoteTable(cmd.ParentTable.Name)).Append(" ADD ");

			string cutName = cutLongObjectName(cmd.KeyName);
			sb.AppendFormat("CONSTRAINT {0} FOREIGN KEY  ({1}) REFERENCES {2} ({3})", quoteColumn(cutName), string.Join(", ", cmd.Columns.Select(c => quoteColumn(c.Item1))), quoteTable(cmd.ReferencedTableName), string.Join(", ", cmd.Columns.Select(c => quoteColumn(c.Item2))));

			yield return sb.ToString();
		}

		#region quoting related

		/// <summary>
		/// The "D" format gives the 36-character hyphenated form, written as an _ascii literal. If
		/// enquoteString returns null, the text is read from the builder it filled.
		/// </summary>
		public override string quoteGuid(Guid value)
		{
			StringBuilder escaped = null;
			return enquoteString(value.ToString("D"), ref escaped, "_ascii") ?? escaped.ToString();
		}

		/// <summary>
		/// Must list the same characters that escapeString handles, since base-class code can use
		/// EscapedCharsInStringLiterals to decide whether escaping is needed.
		/// </summary>
		private readonly char[] charsToEscape = { '\\', '\'', '\r', '\n', '"', (char)0x1a, (char)0 };

		public override char[] EscapedCharsInStringLiterals => charsToEscape;

		public override string collateLiteral(string literal, bool unicode)
		{
			// Since utf8mb4_general_ci does not exist, utf8mb4_unicode_ci will be used instead.
			return $"{literal} COLLATE {(unicode ? "utf8mb4_unicode_ci" : "latin1_general_ci")}";
		}

		/// <summary>
		/// _utf8mb4 and _latin1 are MySQL introducers that fix a literal's character set. With no
		/// unicode flag, no prefix is written and the connection's character set applies.
		/// </summary>
		protected override string getPrefixForStringLiteral(string value, bool? isUnicode = null)
		{
			if (isUnicode != null)
				return isUnicode.Value ? "_utf8mb4" : "_latin1";
			return string.Empty;
		}

		/// <summary>
		/// Escapes backslash-style from startPos onward, for example It's becomes It\'s and a line
		/// break becomes \n. Characters not listed, such as a tab, are copied unchanged.
		/// </summary>
		protected override void escapeString(StringBuilder escaped, string unescaped, int startPos = 0)
		{
			for (int length = unescaped.Length, i = startPos; i < length; i++)
			{
				var c = unescaped[i];
				switch (c)
				{
					case '\\':
						escaped.Append("\\\\");
						break;
					case '\'':
						escaped.Append("\\'");
						break;
					case '\r':
						escaped.Append("\\r");
						break;
					case '\n':
						escaped.Append("\\n");
						break;
					case '"':
						escaped.Append("\\\"");
						break;
					case (char)0x1A:
						escaped.Append("\\Z");
						break;
					case (char)0:
						escaped.Append("\\0");
						break;
					default:
						escaped.Append(c);
						break;
				}
			}
		}

		#endregion

		/// <summary>
		/// INSERT IGNORE skips rows that would duplicate a unique key, instead of failing the whole
		/// batch. Each accumulated row becomes a parenthesized group, and each cell is written by
		/// writeValueToQuery with its column type, which may add entries to cmd.parameters.
		/// </summary>
		protected override string scriptInsertSkipDuplicates(CmdInsertBatch cmd)
		{
			var sb = new StringBuilder();

			sb.AppendFormat("INSERT IGNORE INTO {0} (", quoteTable(cmd.TableName));
			// skipColumnForInsert removes columns from the name list. The values are then written
			// against cmd.Columns.
			sb.AppendJoinedByComma(cmd.Columns.Where(col => !skipColumnForInsert(col)), col => quoteColumn(col.Name));
			sb.Append(") VALUES ");

			sb.AppendJoinedByComma(
				cmd.Accumulator,
				(row, rowSql) => rowSql.Append("(").AppendJoinedByComma(row, cmd.Columns, (cell, col, cellSql) =>
						{ writeValueToQuery(cellSql, col.Type, cell, cmd.parameters); },
						null)
					.Append(")"));

			return sb.ToString();
		}

		/// <summary>
		/// Bytes become uppercase hex pairs, for example {0x0A, 0xFF} gives 0x0AFF. An empty array
		/// uses X plus two string quotes instead, the same empty form as EmptyBinaryString.
		/// </summary>
		protected override StringBuilder binaryLiteral(StringBuilder sb, byte[] blob)
		{
			var length = blob.Length;
			if (length > 0)
			{
				sb.Append("0x");
				for (int i = 0; i < length; i++)
				{
					sb.Append(blob[i].ToString("X2"));
				}

				return sb;
			}

			return sb.Append("X").Append(getStringQuote()).Append(getStringQuote());
		}

		/// <summary>
		/// Splits a script to multiple batches, considering markers like GO and $$ as starting a new batch
		/// </summary>
		/// <param name="script"></param>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public override List<ScriptBatch> ScriptIntoBatches(string script, string fileName = null)
		{
			var batches = new List<ScriptBatch>();
			var batchLines = new List<string>();

			// Blank lines are removed here, so i counts only non-empty lines. lineLimit, the index
			// of a batch's first line, is therefore not the line number in the source file
			// whenever blank lines come before it.
			var lines = script.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			var lineLimit = -1;
			for (var i = 0; i < lines.Length; i++)
			{
				var line = lines[i].Trim();

				if (string.IsNullOrWhiteSpace(line)) continue;

				// Records where the current batch starts. It is reset to -1 after each batch
				// closes.
				if (lineLimit < 0) lineLimit = i;

				if (!line.Equals("GO", StringComparison.OrdinalIgnoreCase))
				{
					// "GO" lines are not kept, and trailing '$' signs are stripped, so "END$$" is
					// stored as "END".
					batchLines.Add(line.TrimEnd('$'));
				}

				if (line.EndsWith("$$") || line.Equals("go", StringComparison.OrdinalIgnoreCase))
				{
					// A batch ends at a line ending in "$$" or at "GO". It is kept only if one of
					// its lines is longer than two characters, so batches of only a ";" or empty
					// lines are dropped.
					if (batchLines.Any(l => l.Length > 2))
						batches.Add(new ScriptBatch(batchLines, fileName, lineLimit));

					lineLimit = -1;
					batchLines.Clear();
				}
			}

			// Lines after the last terminator form a final batch under the same length rule.
			if (batchLines.Any(l => l.Length > 2))
				batches.Add(new ScriptBatch(batchLines, fileName, lineLimit));

			return batches;
		}

		public override bool isSystemDatabase(string dbName)
		{
			return "mysql".Equals(dbName, StringComparison.OrdinalIgnoreCase)
				   || "information_schema".Equals(dbName, StringComparison.OrdinalIgnoreCase)
				   || "performance_schema".Equals(dbName, StringComparison.OrdinalIgnoreCase);
		}

		public override string lastInsertId()
		{
			return "LAST_INSERT_ID()";
		}

		/// <summary>
		/// Null gives length -1 and so false. A single "`" is false, and "``" or "`Orders`" are
		/// true.
		/// </summary>
		public override bool isQuotedSchemaObjectName(string name)
		{
			var len = name?.Length ?? -1;
			return len >= 2 && name[0] == LiteralOpenIdentifier && name[len - 1] == LiteralCloseIdentifier;
		}

		private static readonly HashSet<string> AggregateFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{
					"AVG", "BIT_AND", "BIT_OR", "BIT_XOR", "COUNT", "GROUP_CONCAT", "MAX",
					"MIN", "STD", "STDDEV", "STDDEV_POP", "STDDEV_SAMP", "SUM", "VAR_POP",
					"VAR_SAMP", "VARIANCE"
			};

		public override bool isAggregateFunction(string functionName)
		{
			return AggregateFunctions.Contains(functionName);
		}

		public override IEnumerable<string> Script(CmdSignal cmd)
		{
			// Severity is added to 50000 to form the SQLSTATE, for example severity 16 gives
			// '50016'. Both the state and the message are written as quoted literals.
			yield return $"SIGNAL SQLSTATE {quoteLiteral((cmd.Severity + 50000).ToString())} SET MESSAGE_TEXT = {quoteLiteral(cmd.Message)}";
		}

        /// <summary>
        /// Six fractional digits match DATETIME(6) and NOW(6). The SmallDateTime format below has
        /// none, matching plain DATETIME.
        /// </summary>
        public const string MySqlDateTimeFormat = "yyyy-MM-dd HH:mm:ss.ffffff";
        public const string MySqlSmallDateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        public const char LiteralCloseIdentifier = '`';
        public const char LiteralOpenIdentifier = '`';
        private const string columnCommentSeparator = ";";
        private const string OLD_IDENT_TRIGGER_MARK = " ident_current(";
        private const string IDENT_TRIGGER_PREFIX = "trig_bi_";
        private const string TempIndexNameTemplate = "{0}_tmp";
    }
}
