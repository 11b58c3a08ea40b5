using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Complex;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.PgSql.Commands;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Points.PgSql
{
	/// <summary>
	/// Renders SQL for PostgreSQL 14 and later. Tables, columns, indexes and routines are quoted
	/// in lower case, which is how PostgreSQL stores unquoted names, so quoted and unquoted
	/// references (and the schema readers, which compare lower-cased names) meet the same objects.
	/// Server-level names (databases, roles, schemas) keep their case.
	/// </summary>
	public sealed class PgSqlScripter : SqlScripterBase
	{
		/// <summary>
		/// Used when the connected role is not a superuser: it leaves out the statements that
		/// need superuser rights (the cast changes of CmdDatabaseEnsureSettings).
		/// </summary>
		public static readonly PgSqlScripter Instance = new PgSqlScripter(false);

		public static readonly PgSqlScripter InstanceWithSuperUserPrivileges = new PgSqlScripter(true);

		private readonly bool hasSuperUserPrivileges;

		private PgSqlScripter(bool superUser)
		{
			hasSuperUserPrivileges = superUser;
		}

		public override char getLiteralToCloseIdentifier()
		{
			return LiteralCloseIdentifier;
		}

		public override char getLiteralToOpenIdentifier()
		{
			return LiteralOpenIdentifier;
		}

		protected override string DateTimeFormat => PgSqlDateTimeFormat;

		public override SqlDialect Dialect => SqlDialect.PgSql;

		#region quoting

		public override bool isCharValidInUnquotedIdentifier(char c)
		{
			return char.IsLetterOrDigit(c) || c == '_' || c == '$';
		}

		public override string quoteTable(string what)
		{
			// Null or blank names are returned unchanged, like in the other scripters.
			if (string.IsNullOrWhiteSpace(what)) return what;
			return quoteColumn(what);
		}

		public override string quoteColumn(string what)
		{
			// A name that already starts with a double quote is assumed fully quoted.
			if (string.IsNullOrEmpty(what) || what[0] == LiteralOpenIdentifier)
				return what;
			return quoteIdentifier(foldCase(what));
		}

		/// <summary>
		/// Keeps the letter case, for columns of tables that were created with quoted mixed-case
		/// names (DistributedCache).
		/// </summary>
		public override string quoteColumnKeepCase(string what)
		{
			if (string.IsNullOrEmpty(what) || what[0] == LiteralOpenIdentifier)
				return what;
			return quoteIdentifier(what);
		}

		/// <summary>
		/// Databases, roles and users keep their case: Npgsql sends the database and user names of
		/// a connection string verbatim, so "MyDb" must be created as "MyDb".
		/// </summary>
		public override string quoteDbObjectName(string what)
		{
			return quoteColumnKeepCase(what);
		}

		private static string quoteIdentifier(string name)
		{
			return LiteralOpenIdentifier + name.Replace("\"", "\"\"") + LiteralCloseIdentifier;
		}

		/// <summary>
		/// Lowers ASCII letters only, as PostgreSQL does for unquoted identifiers.
		/// </summary>
		private static string foldCase(string name)
		{
			var chars = name.ToCharArray();
			for (int i = 0; i < chars.Length; i++)
			{
				if (chars[i] >= 'A' && chars[i] <= 'Z')
					chars[i] = (char)(chars[i] + ('a' - 'A'));
			}
			return new string(chars);
		}

		public override bool isQuotedSchemaObjectName(string name)
		{
			var len = name?.Length ?? -1;
			return len >= 2 && name[0] == LiteralOpenIdentifier && name[len - 1] == LiteralCloseIdentifier;
		}

		#endregion

		#region functions

		public override string EmptyBinaryString => "'\\x'::bytea";

		/// <summary>
		/// Plain LIKE is case-sensitive on PostgreSQL, while the default collations of the other
		/// servers are not; ILIKE keeps the comparisons alike.
		/// </summary>
		public override string CaseInsensitiveLike { get; } = "ILIKE";

		public override object FalseValue { get; } = "false";
		public override object TrueValue { get; } = "true";

		// UPDATE ... SET takes no table alias and DELETE has no "DELETE alias FROM" form.
		public override bool AllowedAliasFrom { get; } = false;

		// DELETE ... USING lists joined tables; the commands then join through ctid.
		public override bool UsingJoins => true;

		public override bool IsWithSupportedInDeleteWithJoin()
		{
			return true;
		}

		// UPDATE ... FROM must not name the target table again, or the rows multiply.
		public override bool areJoinedUpdateTablesAllowSelfJoin()
		{
			return false;
		}

		// DELETE has no LIMIT; CmdDelete rewrites such deletes into ctid subqueries.
		public override bool IsSupportMultiTableDeleteWithLimit()
		{
			return false;
		}

		public override bool IsSupportSingleTableDeleteWithLimit()
		{
			return false;
		}

		public override bool areJoinedUpdateTablesBeforeSetClause()
		{
			return false;
		}

		public override bool canApplyOrderByToUpdates()
		{
			return false;
		}

		public override string scriptLimitClauseIfApplicable(string limit)
		{
			return " LIMIT " + limit;
		}

		public override string getPagingClause(int pageSize, int offset = 0)
		{
			// PostgreSQL accepts OFFSET without LIMIT, so a page size under 1 just leaves LIMIT
			// out.
			if (offset < 1 && pageSize < 1) return string.Empty;
			if (pageSize < 1) return " OFFSET " + offset;
			if (offset < 1) return " LIMIT " + pageSize;
			return " LIMIT " + pageSize + " OFFSET " + offset;
		}

		public override string getFunctionName(SqlFunction functionType, int i)
		{
			switch (functionType)
			{
				case SqlFunction.DataLength:
					return "octet_length";
				case SqlFunction.StrLength:
					return "char_length";
				case SqlFunction.Repeat:
					return "repeat";
				case SqlFunction.BinaryMaskTest:
					return "binaryMaskTest";
				case SqlFunction.BinaryMaskCopy:
					return "binaryMaskCopy";
				case SqlFunction.BinaryIntersectionImplSql:
					// {0} is the mask, {1} the source company and {2} the target company. The
					// target's two bits keep only the bits the source also has; a mask too short
					// to hold the target is returned as it is.
					return "CASE WHEN " + maskHoldsCompany("{0}", "{2}")
						+ " THEN set_byte({0}, " + maskByteIndex("{2}") + ", get_byte({0}, " + maskByteIndex("{2}") + ") & ~((3 & ~("
						+ "CASE WHEN " + maskHoldsCompany("{0}", "{1}") + " THEN " + maskCompanyBits("{0}", "{1}") + " ELSE 0 END"
						+ ")) << " + maskBitShift("{2}") + ")) ELSE {0} END";
				case SqlFunction.Concat:
					return "concat";
				case SqlFunction.Greatest:
					return "greatest";
				case SqlFunction.Coalesce:
					return "coalesce";
				case SqlFunction.UpperCase:
					return "upper";
				case SqlFunction.LowerCase:
					return "lower";
				case SqlFunction.Left:
					return "left";
				case SqlFunction.Right:
					return "right";
				case SqlFunction.Md5:
					return "md5";
				case SqlFunction.Hex:
					return "upper(to_hex({0}))";
				case SqlFunction.Md5Generic:
					// Same value as the other servers: the upper-case MD5 of the lower-cased text
					// encoded as UTF-16LE. PostgreSQL has no UTF-16 encoding, so the bytes are
					// built from the code points (characters of the Basic Multilingual Plane).
					return "CASE WHEN {0} IS NULL THEN NULL ELSE (SELECT upper(md5(decode(coalesce(string_agg("
						+ "lpad(to_hex(ascii(ch) & 255), 2, '0') || lpad(to_hex(ascii(ch) >> 8), 2, '0'), '' ORDER BY pos), ''), 'hex'))) "
						+ "FROM regexp_split_to_table(lower({0}), '') WITH ORDINALITY AS chars(ch, pos)) END";
				case SqlFunction.Crc32:
					return "hashtext(CAST({0} AS text))";
				case SqlFunction.DatePartDay:
					return "CAST(EXTRACT(DAY FROM {0}) AS integer)";
				case SqlFunction.DatePartHour:
					return "CAST(EXTRACT(HOUR FROM {0}) AS integer)";
				case SqlFunction.DatePartMinute:
					return "CAST(EXTRACT(MINUTE FROM {0}) AS integer)";
				case SqlFunction.DatePartMonth:
					return "CAST(EXTRACT(MONTH FROM {0}) AS integer)";
				case SqlFunction.DatePartYear:
					return "CAST(EXTRACT(YEAR FROM {0}) AS integer)";
				case SqlFunction.Replace:
					return "replace";
				case SqlFunction.Substring:
					return "substring";
				case SqlFunction.Char:
					return "chr";
				case SqlFunction.LTrim:
					return "ltrim";
				case SqlFunction.RTrim:
					return "rtrim";
				case SqlFunction.Ceil:
					return "ceiling";
				case SqlFunction.Round:
					// round(x, n) exists for numeric only, so a float argument is cast first.
					return i >= 2 ? "round(CAST({0} AS numeric), {1})" : "round";
				case SqlFunction.Floor:
					return "floor";
				case SqlFunction.Abs:
					return "abs";
				case SqlFunction.NullIf:
					return "nullif";
				case SqlFunction.IsNull:
					return "coalesce";
				case SqlFunction.Count:
					return "count";
				case SqlFunction.Max:
					return "max";
				case SqlFunction.Sum:
					return "sum";
				case SqlFunction.Min:
					return "min";
				case SqlFunction.NewUid:
					return "gen_random_uuid";
				case SqlFunction.Now:
					return "now";
				case SqlFunction.CStr:
					return "CAST({0} AS varchar)";
				case SqlFunction.IdentCurrent:
					// {0} is a raw table name. The value is the last one the identity sequence
					// gave out, or its start value when it has given out none.
					return "(SELECT COALESCE(s.last_value, s.start_value) FROM pg_catalog.pg_attribute a "
						+ "INNER JOIN pg_catalog.pg_sequences s ON format('%I.%I', s.schemaname, s.sequencename)::regclass = pg_get_serial_sequence(a.attrelid::regclass::text, a.attname)::regclass "
						+ "WHERE a.attrelid = '{0}'::regclass AND a.attidentity <> '' AND NOT a.attisdropped)";
				case SqlFunction.IdentReseed:
					// Like DBCC CHECKIDENT RESEED: {1} becomes the current value, so the next row
					// gets {1} + 1.
					return "SELECT setval(pg_get_serial_sequence('{0}', a.attname), {1}) FROM pg_catalog.pg_attribute a "
						+ "WHERE a.attrelid = '{0}'::regclass AND a.attidentity <> '' AND NOT a.attisdropped";
			}

			throw new NotImplementedException(GetType().Name + " lacks defintion for " + functionType + " function type");
		}

		public override string getConvertTemplate(SqlDbType dbType)
		{
			switch (dbType)
			{
				case SqlDbType.Char:
				case SqlDbType.NChar:
				case SqlDbType.NVarChar:
				case SqlDbType.VarChar:
				case SqlDbType.Text:
				case SqlDbType.NText:
					// The size in {1} is not used: a char(n) cast would pad or cut the text.
					return "CAST({0} AS varchar)";
				case SqlDbType.BigInt:
					return "CAST({0} AS bigint)";
				case SqlDbType.Int:
					return "CAST({0} AS integer)";
				case SqlDbType.SmallInt:
				case SqlDbType.TinyInt:
					return "CAST({0} AS smallint)";
				case SqlDbType.Bit:
					return "CAST({0} AS boolean)";
				case SqlDbType.Decimal:
					return "CAST({0} AS numeric)";
				case SqlDbType.Float:
					return "CAST({0} AS double precision)";
				case SqlDbType.Real:
					return "CAST({0} AS real)";
				case SqlDbType.Time:
					return "CAST({0} AS time)";
				case SqlDbType.Date:
					return "CAST({0} AS date)";
				case SqlDbType.DateTime:
				case SqlDbType.DateTime2:
				case SqlDbType.SmallDateTime:
					return "CAST({0} AS timestamp)";
				case SqlDbType.DateTimeOffset:
					return "CAST({0} AS timestamptz)";
				case SqlDbType.UniqueIdentifier:
					return "CAST({0} AS uuid)";
				case SqlDbType.Binary:
				case SqlDbType.VarBinary:
					return "CAST({0} AS bytea)";
			}
			throw new NotImplementedException("Not implemented in pgsql scripter: cast to " + dbType);
		}

		public override string getDefaultValueForInsert(string columnName)
		{
			return "DEFAULT";
		}

		public override string Now => "now()";

		public override string UtcNow => "(now() AT TIME ZONE 'UTC')";

		public override string NewUuid => "gen_random_uuid()";

		public override string asc(string str)
		{
			return "ascii(" + str + ")";
		}

		public override string @char(string str)
		{
			return "chr(" + str + ")";
		}

		public override string dateAdd(string date, string cnt, SqlDateInterval interval)
		{
			// The interval name goes into the interval literal as it is; PostgreSQL has no
			// quarter unit, so a quarter is three months.
			string unit = interval == SqlDateInterval.Quarter ? "3 Month" : "1 " + interval;
			return $"({date} + ({cnt}) * INTERVAL '{unit}')";
		}

		/// <summary>
		/// The mask byte is read with get_byte, which fails past the end of the value; a mask too
		/// short to hold the byte counts as 0 and a NULL mask stays NULL.
		/// </summary>
		protected override string binaryMaskTestBitAnd(string companyMask, int sByte, string maskedRights)
		{
			return $"(CASE WHEN length({companyMask}) >= {sByte} THEN get_byte({companyMask}, {sByte - 1}) WHEN {companyMask} IS NOT NULL THEN 0 END & {maskedRights})";
		}

		protected override string getDefaultMask(TableColumn.DefaultValue def)
		{
			// The base writes the mask as 0x followed by hex digits.
			string mask = base.getDefaultMask(def);
			return "'\\x" + mask.Substring(BinaryPrefix.Length) + "'::bytea";
		}

		// The helpers below render the company-mask layout that SqlScripterBase.binaryMaskTest
		// describes (two bits per company, company 1 in the low bits of the first byte) for a
		// company given as an SQL expression.
		private static string maskByteIndex(string company)
		{
			return $"((({company}) - 1) / 4)";
		}

		private static string maskBitShift(string company)
		{
			return $"(2 * ((({company}) - 1) % 4))";
		}

		private static string maskHoldsCompany(string mask, string company)
		{
			return $"length({mask}) > {maskByteIndex(company)}";
		}

		private static string maskCompanyBits(string mask, string company)
		{
			return $"((get_byte({mask}, {maskByteIndex(company)}) >> {maskBitShift(company)}) & 3)";
		}

		private static string maskHasRights(string mask, string company, int rights)
		{
			return $"({maskHoldsCompany(mask, company)} AND ({maskCompanyBits(mask, company)} & {rights}) = {rights})";
		}

		private static string maskWithoutRights(string mask, string company, int rights)
		{
			return $"set_byte({mask}, {maskByteIndex(company)}, get_byte({mask}, {maskByteIndex(company)}) & ~({rights} << {maskBitShift(company)}))";
		}

		/// <summary>
		/// True when the company sees the row: it owns it, or the mask gives it any rights.
		/// </summary>
		private static string maskGrantsAnyRights(string mask, string company, string ownerCompany)
		{
			return $"({company} = {ownerCompany} OR ({company} > 0 AND {maskHoldsCompany(mask, company)} AND {maskCompanyBits(mask, company)} <> 0))";
		}

		public override IEnumerable<string> CreateDistributedCacheTable()
		{
			// The column names keep their case, as the cache reads them with quoteColumnKeepCase.
			yield return $"CREATE TABLE {quoteTable("DistributedCache")} ({quoteColumnKeepCase("Id")} varchar(449) NOT NULL, {quoteColumnKeepCase("Value")} bytea NOT NULL, {quoteColumnKeepCase("ExpiresAtTime")} timestamptz NOT NULL, {quoteColumnKeepCase("SlidingExpirationInSeconds")} bigint NULL, {quoteColumnKeepCase("AbsoluteExpiration")} timestamptz NULL, CONSTRAINT {quoteColumn("DistributedCache_PK")} PRIMARY KEY ({quoteColumnKeepCase("Id")}))";
			yield return $"CREATE INDEX {quoteColumn("DistributedCache_ExpiresAtTime")} ON {quoteTable("DistributedCache")} ({quoteColumnKeepCase("ExpiresAtTime")})";
		}

		#endregion

		#region column definitions

		/// <summary>
		/// True for the string types that are stored as unbounded text.
		/// </summary>
		public static bool IsLongString(SqlDbType type)
		{
			return type == SqlDbType.Text || type == SqlDbType.NText;
		}

		public override string getColumnDefinition(TableColumn col, string tableName, DefaultScriptingMethod scriptDefault = DefaultScriptingMethod.EnumOnlyDefault)
		{
			var res = new StringBuilder(scriptColumnDataType(col));

			// An identity column is NOT NULL by itself, and PostgreSQL refuses a DEFAULT beside
			// it. BY DEFAULT still lets explicit values in, as data copies need.
			if (col.Identity)
				return res.Append(" GENERATED BY DEFAULT AS IDENTITY").ToString();

			res.Append(col.IsNullable ? " NULL" : " NOT NULL");

			string defaultClause = getDefaultClause(tableName, col, scriptDefault);
			if (!string.IsNullOrEmpty(defaultClause))
				res.Append(" DEFAULT ").Append(defaultClause);

			return res.ToString();
		}

		/// <summary>
		/// The types are those the schema reader maps back: int2/int4/int8, bool, bpchar, varchar,
		/// text, bytea, uuid, timestamp, timestamptz (the row version), numeric, float4/float8,
		/// time and date.
		/// </summary>
		private static string scriptColumnDataType(TableColumn col)
		{
			switch (col.Type)
			{
				case SqlDbType.BigInt:
					return "bigint";
				case SqlDbType.Int:
					return "integer";
				case SqlDbType.SmallInt:
				case SqlDbType.TinyInt:
					// There is no one-byte integer type.
					return "smallint";
				case SqlDbType.Bit:
					return "boolean";
				case SqlDbType.Char:
				case SqlDbType.NChar:
					return $"char({col.Size})";
				case SqlDbType.VarChar:
				case SqlDbType.NVarChar:
					// Size -1 means unbounded.
					return col.Size == -1 ? "varchar" : $"varchar({col.Size})";
				case SqlDbType.Text:
				case SqlDbType.NText:
					return "text";
				case SqlDbType.Binary:
				case SqlDbType.VarBinary:
				case SqlDbType.Image:
					return "bytea";
				case SqlDbType.UniqueIdentifier:
					return "uuid";
				case SqlDbType.SmallDateTime:
					return "timestamp(0)";
				case SqlDbType.DateTime:
					return "timestamp";
				case SqlDbType.DateTime2:
					// Fractional seconds go up to 6 digits, so a larger scale is capped.
					return $"timestamp({Math.Min(col.Scale.GetValueOrDefault(0), 6)})";
				case SqlDbType.Timestamp:
					return "timestamptz";
				case SqlDbType.Time:
					return "time";
				case SqlDbType.Date:
					return "date";
				case SqlDbType.Decimal:
					// A precision of zero or less falls back to 19, and a missing scale leaves it
					// out, like in the other scripters.
					var precision = col.Precision > 0 ? col.Precision : 19;
					return col.Scale == null ? $"numeric({precision})" : $"numeric({precision},{col.Scale})";
				case SqlDbType.Float:
					return "double precision";
				case SqlDbType.Real:
					return "real";
				default:
					throw new NotImplementedException("PgSqlScripter: There is no conversion from logical data type " + col.Type + " to PgSql physical type");
			}
		}

		public override string getDefaultClause(string tableName, TableColumn col, DefaultScriptingMethod discardRawValue = DefaultScriptingMethod.EnumOnlyDefault)
		{
			// The row version is a timestamptz set when the row is written, so it always has
			// now() as default; the reader recognises that text.
			if (col.Type == SqlDbType.Timestamp)
				return Now;

			if (discardRawValue == DefaultScriptingMethod.NoDefault)
				return null;

			switch (col.Default.Type)
			{
				case DefaultValueType.Zero:
					return col.Type == SqlDbType.Bit ? "false" : "0";
				case DefaultValueType.One:
					return col.Type == SqlDbType.Bit ? "true" : "1";
				case DefaultValueType.BinaryMaskZero:
					return EmptyBinaryString;
				case DefaultValueType.CurrentDateTime:
					return Now;
				case DefaultValueType.CompanyMaskNoAccess:
				case DefaultValueType.CompanyMaskReadOnly:
				case DefaultValueType.CompanyMaskReadWrite:
					return getDefaultMask(col.Default);
				case DefaultValueType.IdentCurrent:
					// The placeholder that the ident trigger replaces with the identity value.
					return IdentCurrentPlaceholder;
				case DefaultValueType.NewUuid:
				case DefaultValueType.SequentialId:
					return NewUuid;
				case DefaultValueType.None:
					// A raw default text is emitted verbatim only under EnumOnlyDefault.
					if (discardRawValue == DefaultScriptingMethod.EnumOnlyDefault && !string.IsNullOrWhiteSpace(col.Default.RawValue))
						return col.Default.RawValue;
					return null;
				default:
					throw new NotImplementedException("Unable to find pgSQL expression for default " + col.Default);
			}
		}

		#endregion

		#region company masks

		public override IEnumerable<string> Script(CmdCopyCompanyMasks cmd)
		{
			var primaryKey = cmd.table.Indices.FirstOrDefault(i => i.IsPrimaryKey);
			// A table with no primary key cannot be joined row by row, so nothing is returned for
			// it.
			if (primaryKey == null)
				yield break;

			var sb = new StringBuilder("UPDATE ");
			sb.Append(quoteTable(cmd.table.Name)).Append(" u SET ");
			sb.AppendFormat("{0} = f.{0} FROM ", quoteColumn("CompanyMask"));
			sb.Append(quoteTable(cmd.table.Name)).Append(" f WHERE ");
			// Rows of the negated company ID are the templates; a target row takes the mask of
			// the template with the same key values apart from the company.
			foreach (var col in primaryKey.Columns.Where(c => !c.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase)))
			{
				sb.AppendFormat("u.{0} = f.{0} AND ", quoteColumn(col.Name));
			}
			sb.AppendFormat("f.{0} = {1} ", quoteColumn("CompanyID"), -cmd.CompanyId);
			sb.AppendFormat("AND u.{0} = {1}", quoteColumn("CompanyID"), cmd.CompanyId);
			yield return sb.ToString();
		}

		public override IEnumerable<string> Script(CmdAdjustMasksOnParents cmd)
		{
			string companyRelations = quoteTable(ValrirexDb.CompanyRelationsTable.Name);
			string companyId = quoteColumn("CompanyID");
			string companyMask = quoteColumn("CompanyMask");
			string viewer = "pc." + quoteColumn("Viewer");
			foreach (var table in cmd.Tables)
			{
				if (!table.HasCompanyMask())
					continue;
				// Tables with a UsrCompanyID column and unique indexes ending in NoteID are left
				// out of the mask adjustment.
				if (table.Columns.Any(c => c.Name == "UsrCompanyID"))
					continue;

				foreach (var index in table.Indices.Where(i => i.IsUnique))
				{
					if (index.Name.EndsWith("NoteID", StringComparison.OrdinalIgnoreCase))
						continue;

					var sb = new StringBuilder();
					sb.AppendFormat("UPDATE {0} p SET {1} = {2}", quoteTable(table.Name), companyMask, maskWithoutRights("p." + companyMask, viewer, 2));
					sb.AppendFormat(" FROM {0} pc, {1} c", companyRelations, quoteTable(table.Name));
					sb.AppendFormat(" WHERE pc.{0} = p.{1}", quoteColumn("Parent"), companyId);
					if (cmd.companyId.HasValue)
						sb.Append(" AND " + viewer + " = " + cmd.companyId.ToString());
					sb.AppendFormat(" AND pc.{0} = c.{1}", quoteColumn("Child"), companyId);
					foreach (var ixCol in index.Columns.Where(c => !"CompanyID".Equals(c.Name)))
					{
						// Nullable key columns match when both sides are NULL, since plain
						// equality never matches NULL to NULL.
						sb.AppendFormat(table.getColumnByName(ixCol.Name).IsNullable
							? " AND (p.{0} = c.{0} OR c.{0} IS NULL AND p.{0} IS NULL)"
							: " AND p.{0} = c.{0}", quoteColumn(ixCol.Name));
					}
					sb.AppendFormat(" AND (c.{0} = {1} OR {2})", companyId, viewer, maskHasRights("c." + companyMask, viewer, 2));
					sb.AppendFormat(" AND {0}", maskHasRights("p." + companyMask, viewer, 2));

					// A row joined to several viewers is updated once per statement, so the update
					// repeats until it changes no rows.
					yield return doBlock("DECLARE rc bigint;" + Environment.NewLine
						+ "BEGIN" + Environment.NewLine
						+ "\tLOOP" + Environment.NewLine
						+ "\t\t" + sb + ";" + Environment.NewLine
						+ "\t\tGET DIAGNOSTICS rc = ROW_COUNT;" + Environment.NewLine
						+ "\t\tEXIT WHEN rc = 0;" + Environment.NewLine
						+ "\tEND LOOP;" + Environment.NewLine
						+ "END");
				}
			}
		}

		/// <summary>
		/// Fills a session table of (Viewer, Child, Parent) company links, read by
		/// CmdAdjustMasksOnParents: for each company, every pair of a company on its parent chain
		/// and a company further up that chain.
		/// </summary>
		public override IEnumerable<string> Script(CmdFillCompanyRelations cmd)
		{
			string companyRelations = quoteTable(ValrirexDb.CompanyRelationsTable.Name);
			string companyId = quoteColumn("CompanyID");
			string parentCompanyId = quoteColumn("ParentCompanyID");
			string company = quoteTable("Company");

			yield return "DROP TABLE IF EXISTS pg_temp." + companyRelations;

			var create = new CmdTableCreate(ValrirexDb.CompanyRelationsTable, null) { IsTemporary = true };
			foreach (var q in create.getSQL(this))
				yield return q;

			// The chain walks up from each company; the path array stops the walk on a loop in
			// the hierarchy.
			yield return $@"INSERT INTO {companyRelations} ({quoteColumn("Viewer")}, {quoteColumn("Child")}, {quoteColumn("Parent")})
WITH RECURSIVE chain (viewer, company, lvl, path) AS (
	SELECT c.{companyId}, c.{companyId}, 0, ARRAY[c.{companyId}] FROM {company} c WHERE c.{companyId} > 0 AND c.{parentCompanyId} > 0
	UNION ALL
	SELECT ch.viewer, c.{parentCompanyId}, ch.lvl + 1, ch.path || c.{parentCompanyId} FROM chain ch
		INNER JOIN {company} c ON c.{companyId} = ch.company
		WHERE c.{companyId} > 0 AND c.{parentCompanyId} > 0 AND NOT c.{parentCompanyId} = ANY (ch.path)
)
SELECT DISTINCT c1.viewer, c1.company, c2.company FROM chain c1 INNER JOIN chain c2 ON c2.viewer = c1.viewer AND c2.lvl > c1.lvl";
		}

		#endregion

		#region admin / versioning / ddl

		public override IEnumerable<string> Script(CmdDatabaseCreate cmd)
		{
			yield return "CREATE DATABASE " + quoteDbObjectName(cmd.dbName);
		}

		public override IEnumerable<string> Script(CmdDatabaseDrop cmd)
		{
			// FORCE ends the other sessions first, otherwise the drop fails while the database is
			// in use.
			yield return "DROP DATABASE " + quoteDbObjectName(cmd.dbName) + " WITH (FORCE)";
		}

		/// <summary>
		/// Makes the checks of PointPgSql.IsDatabaseHasCorrectSettings pass: the schema exists,
		/// new sessions use read committed, the int/bool/bit casts are implicit (superuser only)
		/// and the valrirex_app role owns the schema and its objects.
		/// </summary>
		public override IEnumerable<string> Script(CmdDatabaseEnsureSettings cmd)
		{
			if (!string.IsNullOrEmpty(cmd.schemaName))
			{
				// CREATE SCHEMA checks the right to create before it looks for the schema, so it
				// runs only for a missing one.
				yield return doBlock("BEGIN" + Environment.NewLine
					+ $"\tIF NOT EXISTS (SELECT 1 FROM pg_catalog.pg_namespace WHERE nspname = {quoteLiteral(cmd.schemaName)}) THEN" + Environment.NewLine
					+ $"\t\tCREATE SCHEMA {quoteDbObjectName(cmd.schemaName)};" + Environment.NewLine
					+ "\tEND IF;" + Environment.NewLine
					+ "END");
			}

			if (!string.IsNullOrEmpty(cmd.dbName))
			{
				// Changing a database setting needs its owner, so it runs only when the value
				// differs.
				yield return doBlock("BEGIN" + Environment.NewLine
					+ "\tIF current_setting('default_transaction_isolation') <> 'read committed' THEN" + Environment.NewLine
					+ $"\t\tALTER DATABASE {quoteDbObjectName(cmd.dbName)} SET default_transaction_isolation TO 'read committed';" + Environment.NewLine
					+ "\tEND IF;" + Environment.NewLine
					+ "END");
			}

			if (hasSuperUserPrivileges)
			{
				// pg_cast belongs to each database and only a superuser may change it. The casts
				// are the ones PointPgSql.IsImplicitConvertionsEnabled checks.
				yield return "UPDATE pg_catalog.pg_cast SET castcontext = 'i' WHERE oid IN (SELECT c.oid FROM pg_catalog.pg_cast c " +
					"inner join pg_catalog.pg_type src ON src.oid = c.castsource " +
					"inner join pg_catalog.pg_type tgt ON tgt.oid = c.casttarget " +
					"WHERE (src.typname ILIKE '%int%' AND tgt.typname ILIKE 'bool%') OR (src.typname ILIKE 'bool%' AND tgt.typname ILIKE '%int%') " +
					"OR (src.typname ILIKE 'bool%' AND tgt.typname ILIKE 'bit%') OR (src.typname ILIKE 'bit%' AND tgt.typname ILIKE 'bool%') " +
					"OR (src.typname ILIKE 'bit%' AND tgt.typname ILIKE '%int')) AND castcontext <> 'i'";
			}

			if (!string.IsNullOrEmpty(cmd.schemaName))
			{
				foreach (var script in GetCreateAppRole(cmd.dbName, cmd.schemaName))
					yield return script;
				yield return GetSetTableOwnerToAppRole(cmd.schemaName);
				yield return GetSetSequenceOwnerToAppRole(cmd.schemaName);
				yield return GetSetTriggerFunctionOwnerToAppRole(cmd.schemaName);
			}
		}

		public override IEnumerable<string> Script(CmdServerEnsureSettings cmd)
		{
			// PointPgSql.IsServerSettingCorrect is always true; nothing is set on the server.
			yield break;
		}

		public override IEnumerable<string> Script(CmdSetDateTimeFormatYmd cmd)
		{
			yield return "SET datestyle TO 'ISO, YMD'";
		}

		/// <summary>
		/// Nothing is scripted: PointPgSql.CanCreatePartitions is false and the keeper does not
		/// partition tables on PostgreSQL.
		/// </summary>
		public override IEnumerable<string> Script(CmdCreateRecordStatusPartition cmd)
		{
			yield break;
		}

		#endregion

		#region application role

		/// <summary>
		/// Creates the valrirex_app role when it is missing, makes the connected role a member
		/// (ALTER ... OWNER TO needs it) and hands the schema to the role.
		/// </summary>
		public IEnumerable<string> GetCreateAppRole(string dbName, string schemaName)
		{
			string role = quoteDbObjectName(AppRoleName);
			yield return doBlock("BEGIN" + Environment.NewLine
				+ $"\tIF NOT EXISTS (SELECT 1 FROM pg_catalog.pg_roles WHERE rolname = {quoteLiteral(AppRoleName)}) THEN" + Environment.NewLine
				+ $"\t\tCREATE ROLE {role} NOLOGIN;" + Environment.NewLine
				+ "\tEND IF;" + Environment.NewLine
				+ $"\tIF NOT pg_has_role(current_user, {quoteLiteral(AppRoleName)}, 'MEMBER') THEN" + Environment.NewLine
				+ $"\t\tEXECUTE format('GRANT %I TO %I', {quoteLiteral(AppRoleName)}, current_user);" + Environment.NewLine
				+ "\tEND IF;" + Environment.NewLine
				+ "END");
			if (!string.IsNullOrEmpty(dbName))
				yield return $"GRANT CONNECT, TEMPORARY ON DATABASE {quoteDbObjectName(dbName)} TO {role}";
			yield return $"ALTER SCHEMA {quoteDbObjectName(schemaName)} OWNER TO {role}";
		}

		/// <summary>
		/// Hands every table, view and foreign table of the schema to valrirex_app; a table takes
		/// its indexes and owned sequences along.
		/// </summary>
		public string GetSetTableOwnerToAppRole(string schema)
		{
			return scriptExecuteEach(
				"SELECT format('ALTER %s %I.%I OWNER TO %I', CASE c.relkind WHEN 'v' THEN 'VIEW' WHEN 'm' THEN 'MATERIALIZED VIEW' WHEN 'f' THEN 'FOREIGN TABLE' ELSE 'TABLE' END, n.nspname, c.relname, "
				+ quoteLiteral(AppRoleName) + ") AS stmt "
				+ "FROM pg_catalog.pg_class c INNER JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace "
				+ $"WHERE n.nspname = {quoteLiteral(schema)} AND c.relkind IN ('r', 'p', 'v', 'm', 'f') AND pg_catalog.pg_get_userbyid(c.relowner) <> {quoteLiteral(AppRoleName)}");
		}

		/// <summary>
		/// Sequences linked to a column (identity or owned) follow their table and cannot be
		/// handed over on their own, so only the free-standing ones are altered.
		/// </summary>
		public string GetSetSequenceOwnerToAppRole(string schema)
		{
			return scriptExecuteEach(
				$"SELECT format('ALTER SEQUENCE %I.%I OWNER TO %I', n.nspname, c.relname, {quoteLiteral(AppRoleName)}) AS stmt "
				+ "FROM pg_catalog.pg_class c INNER JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace "
				+ $"WHERE n.nspname = {quoteLiteral(schema)} AND c.relkind = 'S' AND pg_catalog.pg_get_userbyid(c.relowner) <> {quoteLiteral(AppRoleName)} "
				+ "AND NOT EXISTS (SELECT 1 FROM pg_catalog.pg_depend d WHERE d.classid = 'pg_catalog.pg_class'::regclass AND d.objid = c.oid "
				+ "AND d.refclassid = 'pg_catalog.pg_class'::regclass AND d.deptype IN ('a', 'i'))");
		}

		public string GetSetTriggerFunctionOwnerToAppRole(string schema)
		{
			return scriptExecuteEach(
				$"SELECT format('ALTER FUNCTION %s OWNER TO %I', p.oid::regprocedure, {quoteLiteral(AppRoleName)}) AS stmt "
				+ "FROM pg_catalog.pg_proc p INNER JOIN pg_catalog.pg_namespace n ON n.oid = p.pronamespace "
				+ $"WHERE n.nspname = {quoteLiteral(schema)} AND p.prorettype = 'pg_catalog.trigger'::regtype AND pg_catalog.pg_get_userbyid(p.proowner) <> {quoteLiteral(AppRoleName)}");
		}

		/// <summary>
		/// Runs each statement that the query returns in its stmt column.
		/// </summary>
		private static string scriptExecuteEach(string statementsQuery)
		{
			return doBlock("DECLARE r record;" + Environment.NewLine
				+ "BEGIN" + Environment.NewLine
				+ "\tFOR r IN " + statementsQuery + Environment.NewLine
				+ "\tLOOP" + Environment.NewLine
				+ "\t\tEXECUTE r.stmt;" + Environment.NewLine
				+ "\tEND LOOP;" + Environment.NewLine
				+ "END");
		}

		/// <summary>
		/// An anonymous plpgsql block.
		/// </summary>
		private static string doBlock(string body)
		{
			return "DO " + dollarQuote(body);
		}

		/// <summary>
		/// Encloses a routine body in dollar quotes, $$ unless the body holds that, else the first
		/// $body1$, $body2$, ... it does not hold.
		/// </summary>
		private static string dollarQuote(string body)
		{
			string tag = "$$";
			for (int i = 1; body.Contains(tag); i++)
				tag = "$body" + i + "$";
			return tag + Environment.NewLine + body + Environment.NewLine + tag;
		}

		#endregion

		#region tables and columns

		public override string GetTableName(CmdTableCreate cmd)
		{
			return cmd.Name;
		}

		public override IEnumerable<string> Script(CmdTableCreate cmd, Version dbmsVersion)
		{
			var sb = new StringBuilder("CREATE ");

			if (cmd.IsTemporary) sb.Append("TEMPORARY ");

			sb.Append("TABLE ").Append(quoteTable(GetTableName(cmd))).Append(" (").Append(Environment.NewLine);

			bool comma = false;
			foreach (var col in cmd.Columns)
			{
				if (comma) sb.Append(", ").Append(Environment.NewLine);
				else comma = true;
				sb.Append("  ");

				sb.Append(quoteColumn(col.Name)).Append(" ").Append(getColumnDefinition(col, cmd.Name, cmd.DefaultsCreation));
			}

			foreach (var pk in cmd.Indices.Where(i => i.IsPrimaryKey))
			{
				if (comma) sb.Append(", ").Append(Environment.NewLine);
				else comma = true;
				sb.Append("  ");

				if (!string.IsNullOrWhiteSpace(pk.Name))
					sb.Append("CONSTRAINT ").Append(quoteColumn(pk.Name)).Append(" ");
				// A key constraint takes no ASC/DESC.
				sb.Append("PRIMARY KEY (").AppendJoinedByComma(pk.Columns, c => quoteColumn(c.Name)).Append(")");
			}

			sb.Append(")");
			yield return sb.ToString();

			foreach (var index in cmd.Indices.Where(i => !i.IsPrimaryKey))
			{
				yield return scriptSingleIndex(index, cmd.Name, false);
			}

			// A column defaulting to IdentCurrent needs the trigger that swaps its placeholder
			// for the identity value.
			foreach (var script in scriptIdentTriggerIfNeeded(cmd.Name, cmd.Columns))
			{
				yield return script;
			}
		}

		public override IEnumerable<string> Script(CmdTableDrop cmd)
		{
			// pg_temp names the session's temporary table and never a regular one.
			string temp = cmd.IsTemporary ? "pg_temp." : string.Empty;
			yield return "DROP TABLE " + temp + quoteTable(cmd.Name);
		}

		public override IEnumerable<string> Script(CmdTruncate cmd)
		{
			yield return "TRUNCATE TABLE " + quoteTable(cmd.TableName);
		}

		public override IEnumerable<string> Script(CmdTableRename cmd)
		{
			yield return $"ALTER TABLE {quoteTable(cmd.Name)} RENAME TO {quoteTable(cmd.NewName)}";
		}

		public override IEnumerable<string> Script(CmdColumnDrop cmd)
		{
			yield return $"ALTER TABLE {quoteTable(cmd.TableName)} DROP COLUMN {quoteColumn(cmd.Name)}";
		}

		public override IEnumerable<string> Script(CmdColumnCreate cmd, TableHeader table, Version dbmsVersion)
		{
			yield return $"ALTER TABLE {quoteTable(table.Name)} ADD COLUMN {quoteColumn(cmd.definition.Name)} {getColumnDefinition(cmd.definition, table.Name, cmd.DefaultsCreation)}";

			if (cmd.definition.Default.Type == DefaultValueType.IdentCurrent && !cmd.definition.Identity)
			{
				var identityColumn = table.Columns.FirstOrDefault(c => c.Identity);
				if (identityColumn != null)
				{
					foreach (var script in Script(new CmdCreateIndentTrigger(table.Name, cmd.definition.Name, identityColumn.Name)))
						yield return script;
				}
			}
		}

		/// <summary>
		/// The default is dropped before the type changes, because PostgreSQL converts the old
		/// default to the new type and fails when it cannot; the new default is set afterwards.
		/// A renamed column is renamed last.
		/// </summary>
		public override IEnumerable<string> Script(CmdColumnAlter cmd)
		{
			var definition = cmd.definition;
			string table = quoteTable(cmd.TableName);
			string column = quoteColumn(cmd.ColumnName ?? definition.Name);
			string type = scriptColumnDataType(definition);

			// An identity column has no default of its own to drop or set.
			if (!definition.Identity)
				yield return $"ALTER TABLE {table} ALTER COLUMN {column} DROP DEFAULT";

			var sb = new StringBuilder($"ALTER TABLE {table} ALTER COLUMN {column} TYPE {type} USING {column}::{type}");
			if (!definition.Identity)
				sb.Append($", ALTER COLUMN {column} {(definition.IsNullable ? "DROP" : "SET")} NOT NULL");
			yield return sb.ToString();

			if (!definition.Identity)
			{
				string defaultClause = getDefaultClause(cmd.TableName, definition);
				if (!string.IsNullOrEmpty(defaultClause))
					yield return $"ALTER TABLE {table} ALTER COLUMN {column} SET DEFAULT {defaultClause}";
			}

			if (cmd.ColumnName != null && !string.Equals(cmd.ColumnName, definition.Name, StringComparison.OrdinalIgnoreCase))
				yield return $"ALTER TABLE {table} RENAME COLUMN {column} TO {quoteColumn(definition.Name)}";
		}

		public override IEnumerable<string> Script(CmdColumnDefaultCreate cmd)
		{
			string defaultClause = getDefaultClause(cmd.TableName, cmd.Column);
			if (string.IsNullOrEmpty(defaultClause))
				yield break;
			yield return $"ALTER TABLE {quoteTable(cmd.TableName)} ALTER COLUMN {quoteColumn(cmd.Column.Name)} SET DEFAULT {defaultClause}";
		}

		public override IEnumerable<string> Script(CmdColumnDefaultDrop cmd)
		{
			yield return $"ALTER TABLE {quoteTable(cmd.TableName)} ALTER COLUMN {quoteColumn(cmd.ColumnName)} DROP DEFAULT";
		}

		#endregion

		#region indexes and foreign keys

		public override IEnumerable<string> Script(CmdIndexCreate cmd)
		{
			// For a table already partitioned by DatabaseRecordStatus, new indexes must also carry
			// that column, so it is appended here and the command's index is changed in place.
			if (cmd.TableHasPartitions && cmd.TableHasDatabaseRecordStatusColumn())
			{
				if (!cmd.Index.Columns.Any(c => c.Name.Equals("DatabaseRecordStatus", StringComparison.OrdinalIgnoreCase)))
					cmd.Index.Columns.Add(new TableIndexOnColumn("DatabaseRecordStatus"));
			}

			yield return scriptSingleIndex(cmd.Index, cmd.TableName, cmd.CheckBeforeCreate);
		}

		/// <summary>
		/// A primary key becomes a table constraint; every other index, unique ones included, is
		/// a plain index, which CmdIndexDrop removes with DROP INDEX. A full-text index is a GIN
		/// index over to_tsvector of its columns, in the form the index reader parses back.
		/// </summary>
		private string scriptSingleIndex(TableIndex index, string tableName, bool ifNotExists)
		{
			if (index.IsPrimaryKey)
			{
				var pk = new StringBuilder("ALTER TABLE ").Append(quoteTable(tableName)).Append(" ADD ");
				if (!string.IsNullOrWhiteSpace(index.Name))
					pk.Append("CONSTRAINT ").Append(quoteColumn(index.Name)).Append(" ");
				pk.Append("PRIMARY KEY (").AppendJoinedByComma(index.Columns, c => quoteColumn(c.Name)).Append(")");
				return pk.ToString();
			}

			// Index names are unique per schema, so an unnamed index is named after its table
			// and columns.
			string name = index.Name ?? $"{(index.IsUnique ? "UX" : "IX")}_{tableName}_{string.Join("_", index.Columns.Select(c => c.Name))}";

			var sb = new StringBuilder("CREATE ");
			if (index.IsUnique && !index.IsFullText)
				sb.Append("UNIQUE ");
			sb.Append("INDEX ");
			if (ifNotExists)
				sb.Append("IF NOT EXISTS ");
			sb.Append(quoteColumn(name)).Append(" ON ").Append(quoteTable(tableName));

			if (index.IsFullText)
			{
				sb.Append(" USING gin (to_tsvector('english', ");
				sb.AppendJoined(index.Columns, string.Empty, " || ' ' || ", c => "(" + quoteColumn(c.Name) + ")::text");
				sb.Append("))");
			}
			else
			{
				sb.Append(" (").AppendJoinedByComma(index.Columns, c => quoteColumn(c.Name) + (c.IsDesc ? " DESC" : string.Empty)).Append(")");
			}
			return sb.ToString();
		}

		public override IEnumerable<string> Script(CmdIndexDrop cmd)
		{
			if (cmd.IsPk)
			{
				yield return $"ALTER TABLE {quoteTable(cmd.TableName)} DROP CONSTRAINT IF EXISTS {quoteColumn(cmd.IndexName)}";
				yield break;
			}
			// A unique constraint may exist as a constraint or as a plain index; whichever it
			// is, one of the two statements removes it and the other does nothing.
			if (cmd.IsUniqueConstraint)
				yield return $"ALTER TABLE {quoteTable(cmd.TableName)} DROP CONSTRAINT IF EXISTS {quoteColumn(cmd.IndexName)}";
			yield return $"DROP INDEX IF EXISTS {quoteColumn(cmd.IndexName)}";
		}

		public override IEnumerable<string> Script(CmdForeignKeyCreate cmd)
		{
			var sb = new StringBuilder("ALTER TABLE ").Append(quoteTable(cmd.ParentTable.Name)).Append(" ADD ");
			sb.AppendFormat("CONSTRAINT {0} FOREIGN KEY ({1}) REFERENCES {2} ({3})",
				quoteColumn(cmd.KeyName),
				string.Join(", ", cmd.Columns.Select(c => quoteColumn(c.Item1))),
				quoteTable(cmd.ReferencedTableName),
				string.Join(", ", cmd.Columns.Select(c => quoteColumn(c.Item2))));
			yield return sb.ToString();
		}

		public override IEnumerable<string> Script(CmdForeignKeyDrop cmd)
		{
			if (cmd.RelatedTrigger == null)
				yield return $"ALTER TABLE {quoteTable(cmd.ParentTable)} DROP CONSTRAINT IF EXISTS {quoteColumn(cmd.KeyName)}";
			else
				yield return scriptDropTriggerByName(cmd.RelatedTrigger);
		}

		/// <summary>
		/// One trigger per referenced table and action, named like the MySQL ones
		/// (&lt;table&gt;_triggers_bu / _bd), runs a trigger function of the same name that
		/// raises an error while a referencing row exists. Keys on tables with a deleted-record
		/// column are checked when a row is marked deleted (UPDATE), the others on DELETE.
		/// </summary>
		public override IEnumerable<string> Script(CmdMultiFkTriggerCreate cmd)
		{
			var referencedTable = cmd.referencedTable;
			var referencedTablePk = referencedTable.GetPrimaryKey();

			bool updateTriggerNeedsChange = false;
			bool deleteTriggerNeedsChange = false;
			string updateExistingTriggerName = null;
			string deleteExistingTriggerName = null;
			// For each foreign key, Create or Drop means the trigger for its action must be
			// rebuilt, and Keep or Drop means an existing trigger of that name is on the table.
			foreach (var info in cmd.ForeignKeys)
			{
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

			// An existing trigger is dropped only when its action's trigger is being rebuilt.
			if (deleteExistingTriggerName != null & deleteTriggerNeedsChange)
				yield return scriptDropTrigger(deleteExistingTriggerName, referencedTable.Name);
			if (updateExistingTriggerName != null & updateTriggerNeedsChange)
				yield return scriptDropTrigger(updateExistingTriggerName, referencedTable.Name);

			var deleteMarkColumn = referencedTable.HasDatabaseDeletedRecord()
				? "DeletedDatabaseRecord"
				: referencedTable.HasUsrDatabaseDeletedRecord()
					? "UsrDeletedDatabaseRecord"
					: null;

			var beforeUpdate = new StringBuilder();
			var beforeDelete = new StringBuilder();
			bool updateHasGuard = false;
			foreach (var fkInfo in cmd.ForeignKeys.Where(fk => fk.NeededAction == ForeignKeyBeingAdjusted.Action.Create ||
				fk.NeededAction == ForeignKeyBeingAdjusted.Action.Keep))
			{
				var fk = fkInfo.Key;
				var parentTable = fkInfo.ParentTable;
				var triggerType = fk.implementation.Value;

				var triggeringAction = getTriggeringAction(triggerType);
				if (triggeringAction == TriggeringAction.Update && !updateTriggerNeedsChange) continue;
				if (triggeringAction == TriggeringAction.Delete && !deleteTriggerNeedsChange) continue;

				StringBuilder sbTrigger = triggeringAction == TriggeringAction.Delete ? beforeDelete : beforeUpdate;

				// The update trigger checks only the change that marks a row deleted with the
				// same key; any other update leaves the function at once.
				if (triggeringAction == TriggeringAction.Update && !updateHasGuard && deleteMarkColumn != null)
				{
					sbTrigger.AppendFormat("\tIF old.{0}::integer <> 0 OR new.{0}::integer <> 1", quoteColumn(deleteMarkColumn));
					if (referencedTablePk != null)
					{
						foreach (var col in referencedTablePk.Columns)
							sbTrigger.AppendFormat(" OR old.{0} IS DISTINCT FROM new.{0}", quoteColumn(col.Name));
					}
					sbTrigger.Append(" THEN RETURN new; END IF;").Append(Environment.NewLine);
					updateHasGuard = true;
				}

				var conditions = new List<string>();
				foreach (var colPair in fk.Columns)
				{
					// The company match is added below, against the mask or the old row.
					if (colPair.Item1.Equals("CompanyID", StringComparison.OrdinalIgnoreCase) &&
						colPair.Item2.Equals("CompanyID", StringComparison.OrdinalIgnoreCase))
						continue;
					conditions.Add($"t.{quoteColumn(colPair.Item1)} = old.{quoteColumn(colPair.Item2)}");
				}
				if (parentTable.HasCompanyId() && referencedTable.HasCompanyId())
				{
					string childCompany = "t." + quoteColumn("CompanyID");
					string oldCompany = "old." + quoteColumn("CompanyID");
					// A row shared through its company mask is referenced from every company the
					// mask lets see it.
					bool needMatrix = triggerType.HasFlag(TableForeignKey.Implementation.ReferredHasCompanyMask) && referencedTable.HasCompanyMask();
					conditions.Add(needMatrix
						? maskGrantsAnyRights("old." + quoteColumn("CompanyMask"), childCompany, oldCompany)
						: $"{childCompany} = {oldCompany}");
				}
				// Child rows that are themselves soft-deleted do not block the change.
				if (parentTable.HasDatabaseDeletedRecord())
					conditions.Add($"t.{quoteColumn("DeletedDatabaseRecord")}::integer = 0");
				else if (parentTable.HasUsrDatabaseDeletedRecord())
					conditions.Add($"t.{quoteColumn("UsrDeletedDatabaseRecord")}::integer = 0");

				sbTrigger.Append("\tIF EXISTS (SELECT 1 FROM ").Append(quoteTable(fk.ParentTable)).Append(" t");
				if (conditions.Count > 0)
					sbTrigger.Append(" WHERE ").Append(string.Join(" AND ", conditions));
				sbTrigger.Append(") THEN RAISE EXCEPTION USING MESSAGE = ");
				sbTrigger.Append(quoteLiteral($"\"{fk.ParentTable}\" exists for this \"{referencedTable.Name}\""));
				sbTrigger.Append("; END IF;").Append(Environment.NewLine);
			}

			if (beforeUpdate.Length > 0)
			{
				foreach (var script in scriptTriggerWithFunction(composeTriggerName(referencedTable.Name, TriggeringAction.Update), TriggeringAction.Update, referencedTable.Name, beforeUpdate.ToString()))
					yield return script;
			}
			if (beforeDelete.Length > 0)
			{
				foreach (var script in scriptTriggerWithFunction(composeTriggerName(referencedTable.Name, TriggeringAction.Delete), TriggeringAction.Delete, referencedTable.Name, beforeDelete.ToString()))
					yield return script;
			}
		}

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

		private static TriggeringAction getTriggeringAction(TableForeignKey.Implementation triggerType)
		{
			// Keys flagged ReferredHasDeletedColumn are enforced on UPDATE, since the parent is
			// soft-deleted by setting a column; all others are enforced on DELETE.
			return triggerType.HasFlag(TableForeignKey.Implementation.ReferredHasDeletedColumn)
				? TriggeringAction.Update
				: TriggeringAction.Delete;
		}

		#endregion

		#region triggers and other non-table objects

		public bool IsIdentTrigger(Trigger trigger)
		{
			return trigger.Name.StartsWith(IDENT_TRIGGER_PREFIX, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A BEFORE INSERT trigger that copies the identity value into the column while the
		/// column holds the IdentCurrent placeholder. The identity value is already in the new
		/// row when BEFORE triggers run.
		/// </summary>
		internal IEnumerable<string> Script(CmdCreateIndentTrigger cmd)
		{
			string column = "new." + quoteColumn(cmd.ColumnName);
			string body = $"\tIF {column} = {IdentCurrentPlaceholder} THEN" + Environment.NewLine
				+ $"\t\t{column} := new.{quoteColumn(cmd.IdentityColumnName)};" + Environment.NewLine
				+ "\tEND IF;" + Environment.NewLine;
			return scriptTriggerWithFunction(IDENT_TRIGGER_PREFIX + cmd.TableName, TriggeringAction.Insert, cmd.TableName, body);
		}

		private IEnumerable<string> scriptIdentTriggerIfNeeded(string tableName, IEnumerable<TableColumn> columns)
		{
			var identCurrentColumn = columns.LastOrDefault(c => c.Default.Type == DefaultValueType.IdentCurrent && !c.Identity);
			var identityColumn = columns.FirstOrDefault(c => c.Identity);
			if (identCurrentColumn == null || identityColumn == null)
				return Enumerable.Empty<string>();
			return Script(new CmdCreateIndentTrigger(tableName, identCurrentColumn.Name, identityColumn.Name));
		}

		/// <summary>
		/// A row trigger runs a function; both get the trigger's name. The body is the plpgsql
		/// between BEGIN and the RETURN that lets the row through.
		/// </summary>
		private IEnumerable<string> scriptTriggerWithFunction(string triggerName, TriggeringAction action, string tableName, string body)
		{
			string rowVariable = action == TriggeringAction.Delete ? "old" : "new";
			yield return $"CREATE OR REPLACE FUNCTION {quoteColumn(triggerName)}() RETURNS trigger LANGUAGE plpgsql AS " + dollarQuote("BEGIN" + Environment.NewLine
				+ body
				+ $"\tRETURN {rowVariable};" + Environment.NewLine
				+ "END");
			yield return scriptDropTrigger(triggerName, tableName);
			yield return scriptCreateTrigger(triggerName, action, tableName, $"EXECUTE FUNCTION {quoteColumn(triggerName)}()");
		}

		private string scriptCreateTrigger(string triggerName, TriggeringAction action, string tableName, string executeClause)
		{
			return $"CREATE TRIGGER {quoteColumn(triggerName)} BEFORE {getTriggeringEvent(action)} ON {quoteTable(tableName)} FOR EACH ROW {executeClause}";
		}

		private static string getTriggeringEvent(TriggeringAction action)
		{
			switch (action)
			{
				case TriggeringAction.Insert:
					return "INSERT";
				case TriggeringAction.Update:
					return "UPDATE";
				case TriggeringAction.Delete:
					return "DELETE";
				default:
					throw new InvalidOperationException("Invalid triggering action type: " + action);
			}
		}

		private string scriptDropTrigger(string triggerName, string tableName)
		{
			return $"DROP TRIGGER IF EXISTS {quoteColumn(triggerName)} ON {quoteTable(tableName)}";
		}

		/// <summary>
		/// DROP TRIGGER needs the table, which a name alone does not give, so the table is looked
		/// up in the current schema.
		/// </summary>
		private string scriptDropTriggerByName(string triggerName)
		{
			return scriptExecuteEach(
				"SELECT format('DROP TRIGGER %I ON %s', t.tgname, t.tgrelid::regclass) AS stmt FROM pg_catalog.pg_trigger t "
				+ "INNER JOIN pg_catalog.pg_class c ON c.oid = t.tgrelid INNER JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace "
				+ $"WHERE n.nspname = current_schema() AND NOT t.tgisinternal AND lower(t.tgname) = lower({quoteLiteral(triggerName)})");
		}

		private static string getNonEntityName(EntityType et)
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
					throw new NotImplementedException("PgSqlScripter cannot script an object of type " + et);
			}
		}

		/// <summary>
		/// A declaration that is a whole CREATE statement is run as it is. A trigger declaration
		/// is what the trigger reader returns (EXECUTE FUNCTION ...), or else a plpgsql body for
		/// a trigger function of the trigger's name. For views the declaration is the query, and
		/// for routines it is everything after the name: arguments, result, language and body.
		/// </summary>
		public override IEnumerable<string> Script(CmdNonTableCreate cmd)
		{
			var entity = cmd.Entity;
			if (entity.Declaration.TrimStart().StartsWith("CREATE ", StringComparison.OrdinalIgnoreCase))
			{
				yield return entity.Declaration;
				yield break;
			}

			if (entity.Dialect != Dialect)
				throw new InvalidOperationException("Trying to create a non-table with definition on a different dialect");

			if (entity is Trigger trigger)
			{
				var action = trigger.TriggeredBy ?? TriggeringAction.Insert;
				if (trigger.Declaration.TrimStart().StartsWith("EXECUTE ", StringComparison.OrdinalIgnoreCase))
				{
					if (cmd.DropIfExists)
						yield return scriptDropTrigger(trigger.Name, trigger.RelatedTable);
					yield return scriptCreateTrigger(trigger.Name, action, trigger.RelatedTable, trigger.Declaration.Trim());
				}
				else
				{
					foreach (var script in scriptTriggerWithFunction(trigger.Name, action, trigger.RelatedTable, trigger.Declaration + Environment.NewLine))
						yield return script;
				}
				yield break;
			}

			string objectType = getNonEntityName(entity.Type);
			if (cmd.DropIfExists)
				yield return "DROP " + objectType + "IF EXISTS " + quoteTable(entity.Name);

			var sb = new StringBuilder("CREATE OR REPLACE ").Append(objectType).Append(quoteTable(entity.Name));
			if (entity.Type == EntityType.View)
				sb.Append(" AS ");
			sb.Append(entity.Declaration);
			yield return sb.ToString();
		}

		public override IEnumerable<string> Script(CmdNonTableDrop cmd)
		{
			if (cmd.entityType == EntityType.Trigger)
				yield return scriptDropTriggerByName(cmd.entityName);
			else
				yield return "DROP " + getNonEntityName(cmd.entityType) + "IF EXISTS " + quoteTable(cmd.entityName);
		}

		/// <summary>
		/// Severities up to 10 are informational in T-SQL and become a notice; higher ones raise
		/// an error whose SQLSTATE is the severity plus 50000, as on MySQL.
		/// </summary>
		public override IEnumerable<string> Script(CmdSignal cmd)
		{
			string raise = cmd.Severity <= 10
				? $"RAISE NOTICE USING MESSAGE = {quoteLiteral(cmd.Message)};"
				: $"RAISE EXCEPTION USING MESSAGE = {quoteLiteral(cmd.Message)}, ERRCODE = {quoteLiteral((cmd.Severity + 50000).ToString())};";
			yield return doBlock("BEGIN" + Environment.NewLine
				+ "\t" + raise + Environment.NewLine
				+ "END");
		}

		#endregion

		#region server queries

		public override string selectDbmsVersion => "SELECT version()";
		public override string selectDbmsHostName => "SELECT COALESCE(host(inet_server_addr()), 'localhost')";
		public override string selectDbmsPort => "SELECT current_setting('port')";

		public override string selectDatabaseNames => "SELECT datname FROM pg_catalog.pg_database WHERE datistemplate = false ORDER BY 1";
		public override string selectDatabaseVersion => $"SELECT COALESCE({quoteColumn("ComponentName")}, 'Application'), COALESCE({quoteColumn("ComponentType")}, 'P'), {quoteColumn("Version")}, {quoteColumn("Hash")} FROM {quoteTable("Version")}";
		public override string selectDatabaseVersionOld => $"SELECT {quoteColumn("Type")}, 'P', {quoteColumn("Version")}, {quoteColumn("Hash")} FROM {quoteTable("Version")}";

		// Partitions are left out, as in the column reader.
		public override string selectTables => "SELECT c.relname FROM pg_catalog.pg_class c INNER JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace WHERE n.nspname = current_schema() AND c.relkind IN ('r', 'p') AND NOT c.relispartition ORDER BY 1";
		public override string selectViews => "SELECT c.relname FROM pg_catalog.pg_class c INNER JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace WHERE n.nspname = current_schema() AND c.relkind = 'v' ORDER BY 1";

		public override string selectOneIfTableHasColumn => "SELECT 1 FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = lower({0}) AND column_name = lower({1})";

		/// <summary>
		/// PostgreSQL has no database files to list, so the database names stand in for them.
		/// </summary>
		public override string selectDataserverFiles => selectDatabaseNames;

		public override bool isSystemDatabase(string dbName)
		{
			return "postgres".Equals(dbName, StringComparison.OrdinalIgnoreCase)
				   || "template0".Equals(dbName, StringComparison.OrdinalIgnoreCase)
				   || "template1".Equals(dbName, StringComparison.OrdinalIgnoreCase);
		}

		public override string lastInsertId()
		{
			return "lastval()";
		}

		private static readonly HashSet<string> AggregateFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"ARRAY_AGG", "AVG", "BIT_AND", "BIT_OR", "BIT_XOR", "BOOL_AND", "BOOL_OR", "COUNT", "EVERY",
			"JSON_AGG", "JSONB_AGG", "JSON_OBJECT_AGG", "JSONB_OBJECT_AGG", "MAX", "MIN", "STRING_AGG", "SUM",
			"STDDEV", "STDDEV_POP", "STDDEV_SAMP", "VARIANCE", "VAR_POP", "VAR_SAMP", "XMLAGG"
		};

		public override bool isAggregateFunction(string functionName)
		{
			return AggregateFunctions.Contains(functionName);
		}

		#endregion

		#region literals

		public override string collateLiteral(string literal, bool unicode)
		{
			// Text is Unicode in a UTF-8 database whatever the collation.
			return literal;
		}

		protected override string escapeBool(bool value)
		{
			return value ? "true" : "false";
		}

		private readonly char[] charsToEscape = { '\'', (char)0 };

		public override char[] EscapedCharsInStringLiterals => charsToEscape;

		protected override string getPrefixForStringLiteral(string value, bool? isUnicode = null)
		{
			// With standard_conforming_strings on (the default), only the quote needs escaping.
			return string.Empty;
		}

		protected override void escapeString(StringBuilder escaped, string unescaped, int startPos = 0)
		{
			for (int i = startPos; i < unescaped.Length; i++)
			{
				var c = unescaped[i];
				switch (c)
				{
					case '\'':
						escaped.Append("''");
						break;
					// PostgreSQL text cannot hold the NUL character, so it is left out.
					case (char)0:
						break;
					default:
						escaped.Append(c);
						break;
				}
			}
		}

		protected override StringBuilder binaryLiteral(StringBuilder sb, byte[] blob)
		{
			// Hex format: '\x0AFF'::bytea; an empty blob gives '\x'::bytea.
			sb.Append(getStringQuote()).Append("\\x");
			for (int i = 0; i < blob.Length; i++)
			{
				sb.Append(blob[i].ToString("X2"));
			}
			return sb.Append(getStringQuote()).Append("::bytea");
		}

		protected override string scriptInsertSkipDuplicates(CmdInsertBatch cmd)
		{
			// The same columns as the plain insert of the base class, with conflicting rows
			// skipped.
			Func<TableColumn, bool> fnFilterColumn = col => !skipColumnForInsert(col) && (!cmd.SkipIdentityColumns || !col.Identity);
			var sb = new StringBuilder();

			sb.AppendFormat("INSERT INTO {0} (", quoteTable(cmd.TableName));
			sb.AppendJoinedByComma(cmd.Columns.Where(fnFilterColumn), col => quoteColumn(col.Name));
			sb.Append(") VALUES ");

			sb.AppendJoinedByComma(
				cmd.Accumulator,
				(row, rowSql) => rowSql.Append("(").AppendJoinedByComma(row, cmd.Columns, (cell, col, cellSql) =>
						{ writeValueToQuery(cellSql, col.Type, cell, cmd.parameters); },
						(cell, col) => fnFilterColumn(col))
					.Append(")"));

			sb.Append(" ON CONFLICT DO NOTHING");
			return sb.ToString();
		}

		#endregion

		/// <summary>
		/// Splits a script on GO lines with the SQL Server scripter, which splits every patch
		/// script, so the batches and their hashes are the same whichever scripter split them.
		/// </summary>
		public override List<ScriptBatch> ScriptIntoBatches(string script, string fileName = null)
		{
			return MsSql.PointMsSqlServer.GenericScripter.ScriptIntoBatches(script, fileName);
		}

		public const string PgSqlDateTimeFormat = "yyyy-MM-dd HH:mm:ss.ffffff";
		public const char LiteralCloseIdentifier = '"';
		public const char LiteralOpenIdentifier = '"';
		private const string AppRoleName = "valrirex_app";
		private const string IDENT_TRIGGER_PREFIX = "trig_bi_";
		// The IdentCurrent default; the column reader maps this default text back to IdentCurrent.
		private const string IdentCurrentPlaceholder = "2147483647";
	}
}
