/*
 * Turns the library's command objects and SQL function requests into Transact-SQL text for SQL
 * Server, filling in the dialect hooks of SqlScripterBase. Each Script overload yields its
 * statements lazily, and several build further commands (index drop and create, non-table create,
 * table create) and run them back through this same scripter with getSQL, so quoting and schema
 * rules stay the same across them. The engine edition and version given to the constructor choose
 * between Azure and other editions' statements and decide whether paging is offered. SchemaName is
 * mutable shared state read by every table quote and by the rename script, so it must hold the
 * intended schema while the returned sequences are enumerated. ScriptIntoBatches separately splits
 * script text into batches at GO lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;

using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Complex;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Points.MsSql
{
	public class MsSqlScripter : SqlScripterBase
	{
		/// <summary>
		/// Year-first format with milliseconds, handed to the base class through the DateTimeFormat
		/// override; it matches the ymd order that SetDateTimeFormatYmd sets on the server.
		/// </summary>
		private const string MSSqlDateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
		/// <summary>
		/// Returned as-is by Script(CmdSetDateTimeFormatYmd) so the server reads date literals in
		/// year-month-day order, matching MSSqlDateTimeFormat.
		/// </summary>
		internal const string SetDateTimeFormatYmd = "SET DATEFORMAT ymd";
		/// <summary>
		/// Chunk size for Script(CmdInsertBatch): 2500 rows give 3 statements of 1000, 1000 and 500
		/// rows.
		/// </summary>
		private const int MAX_ROWS_IN_INSERT = 1000;

		/// <summary>
		/// Both brackets are also how quoteColumn and quoteTableImpl detect a name that is already
		/// quoted: they look only at its first character.
		/// </summary>
		public const char LiteralCloseIdentifier = ']';
		public const char LiteralOpenIdentifier = '[';

		/// <summary>
		/// Azure gets a different CREATE DATABASE form, no ensure-settings statements and NEWID()
		/// in place of NEWSEQUENTIALID() for sequential-id defaults.
		/// </summary>
		public readonly SqlServerEngineEdition Engine;
		/// <summary>
		/// Only Major is read here, for the paging check; the whole value is also passed on to the
		/// temporary table created by Script(CmdFillCompanyRelations).
		/// </summary>
		public readonly Version dbmsVersion;

		public const string DefaultCollation = "SQL_Latin1_General_CP1_CI_AS";

        /// <summary>
        /// Exposed through EscapedCharsInStringLiterals; escapeString below doubles only the single
        /// quote itself.
        /// </summary>
        private readonly char[] charsToEscape = new[] { '\'', '\\' };

		/// <summary>
		/// When non-null, table names become [schema].[name] and the table rename script qualifies
		/// the old name; when null, names stay unqualified unless a caller forces the dbo schema.
		/// </summary>
		internal string SchemaName;

		public MsSqlScripter(SqlServerEngineEdition engine, Version version)
		{
			Engine = engine;
			dbmsVersion = version;
		}

		public override char getLiteralToCloseIdentifier()
		{
			return LiteralCloseIdentifier;
		}

		public override char getLiteralToOpenIdentifier()
		{
			return LiteralOpenIdentifier;
		}

	    protected override string DateTimeFormat => MSSqlDateTimeFormat;

	    public override bool isCharValidInUnquotedIdentifier(char c)
		{
			return char.IsLetterOrDigit(c) || c == '$' || c == '_' || c == '@' || c == '#';
		}

		public override string quoteTable(string what)
		{
			return quoteTableImpl(what);
		}

		public override string quoteDbObjectName(string what)
		{
			return quoteTable(what);
		}

		/// <summary>
		/// Order of checks matters: blank input comes back unchanged, a name that already starts
		/// with '[' comes back untouched even when a schema is set, and only then is the schema
		/// applied. With SchemaName null, "Orders" gives "[dbo].[Orders]" when forceSchema is true
		/// and "[Orders]" otherwise. A dotted name is not split: "a.b" becomes "[a.b]".
		/// </summary>
		private string quoteTableImpl(string what, bool forceSchema = false)
		{
			if (string.IsNullOrWhiteSpace(what)) return what;
			var schema = SchemaName;
			if (forceSchema && schema == null)
				schema = "dbo";
			if (what[0] == LiteralOpenIdentifier)
				return what;
			if (schema != null)
				return LiteralOpenIdentifier + schema + LiteralCloseIdentifier + '.' + LiteralOpenIdentifier + what + LiteralCloseIdentifier;
			return quoteColumn(what);
		}

		/// <summary>
		/// Only the first character is tested, so "[x" is returned unchanged; the caller must pass
		/// a non-empty name because what[0] is read without a length check.
		/// </summary>
		public override string quoteColumn(string what)
		{
			if (LiteralOpenIdentifier != what[0])
			    return LiteralOpenIdentifier + what + LiteralCloseIdentifier;

		    return what;
		}

		/// <summary>
		/// Always prefixes dbo, whatever SchemaName holds.
		/// </summary>
		public override string quoteUdf(string udfInvocation)
		{
			return "dbo." + udfInvocation;
		}

		public override bool canApplyOrderByToUpdates()
		{
			return false;
		}

		/// <summary>
		/// OFFSET/FETCH needs an ORDER BY and a server major version of 11 or higher; version 10.50
		/// therefore gets no paging.
		/// </summary>
		public override bool supportsPaging(bool queryHasOrderBy)
		{
			return queryHasOrderBy && (dbmsVersion.Major >= 11);
		}

		public override bool pagingNeedsExplicitOrderBy()
		{
			return true;
		}

        public override string scriptTopClauseIfApplicable(string limit) => "TOP (" + limit + ") ";

        /// <summary>
        /// Both values below 1 give an empty clause; a page size below 1 with a positive offset
        /// gives only OFFSET; otherwise both parts appear and a negative offset is clamped to 0.
        /// Examples: (0, 20) gives " OFFSET 20 ROWS"; (50, -5) gives " OFFSET 0 ROWS FETCH NEXT 50
        /// ROWS ONLY".
        /// </summary>
        public override string getPagingClause(int pageSize, int offset = 0)
		{
			if (pageSize < 1 && offset < 1)
				return string.Empty;
			if (pageSize < 1)
				return " OFFSET " + Math.Max(0, offset) + " ROWS";
			return " OFFSET " + Math.Max(0, offset) + " ROWS" + " FETCH NEXT " + pageSize + " ROWS ONLY";
		}

		/// <summary>
		/// Returns either a bare function name, to which the caller adds the argument list, or a
		/// template whose {n} placeholders receive the arguments; any function type without a case
		/// throws NotImplementedException.
		/// </summary>
		public override string getFunctionName(SqlFunction functionType, int cntParams)
		{
			switch (functionType)
			{
				case SqlFunction.StrLength: return "LEN";
				case SqlFunction.DataLength: return "DATALENGTH";
				case SqlFunction.Repeat: return "REPLICATE";
				case SqlFunction.BinaryMaskTest: return "dbo.binaryMaskTest";
				case SqlFunction.BinaryMaskCopy: return "dbo.binaryMaskCopy";
				case SqlFunction.BinaryIntersectionImplSql:
					// {0} is the mask, {1} the source company and {2} the target company: the
					// target's two bits keep only what the source's bits also hold; a mask too short
					// to hold the target is returned as it is.
					return "CASE WHEN DATALENGTH({0}) >= ({2} + 3) / 4 THEN CAST(STUFF({0}, ({2} + 3) / 4, 1, CAST(CAST(SUBSTRING({0}, ({2} + 3) / 4, 1) AS int) & ~((3 & ~("
						+ "CASE WHEN DATALENGTH({0}) >= ({1} + 3) / 4 THEN CAST(SUBSTRING({0}, ({1} + 3) / 4, 1) AS int) / POWER(2, 2 * (({1} + 3) % 4)) ELSE 0 END"
						+ ")) * POWER(2, 2 * (({2} + 3) % 4))) AS binary(1))) AS varbinary(max)) ELSE {0} END";
				// Uses the + operator in place of a function: cntParams 3 gives "{0} + {1} + {2}",
				// and 0 gives an empty string.
				case SqlFunction.Concat:
					List<string> placeholders = new List<string>();
					for (int i = 0; i < cntParams; i++)
						placeholders.Add("{" + i + "}");
					return string.Join(" + ", placeholders);
				case SqlFunction.Greatest:
					// Each argument becomes one row of a VALUES list and MAX picks the largest;
					// the tripled braces in the interpolated string emit literal braces, so
					// cntParams 2 gives "(select max(i) from (values ({0}), ({1})) as t(i))".
					return "(select max(i) from (values " + string.Join(", ", Enumerable.Range(0, cntParams).Select(i => $"({{{i}}})")) + ") as t(i))";
				case SqlFunction.Coalesce:
					return "COALESCE";
				case SqlFunction.LowerCase:
					return "LOWER";
				case SqlFunction.UpperCase:
					return "UPPER";
				case SqlFunction.Left:
					return "LEFT";
				case SqlFunction.Right:
					return "RIGHT";
				case SqlFunction.Md5:
					return "HASHBYTES('MD5', {0})";
				case SqlFunction.Hex:
					return "Format({0}, 'X')";
				case SqlFunction.Md5Generic:
					// Lowercases before hashing, and CONVERT style 2 renders the 16-byte hash as
					// 32 hex characters without a 0x prefix.
					return "CONVERT(CHAR(32), HASHBYTES('MD5', LOWER({0})), 2)";
				case SqlFunction.Crc32:
					return "CHECKSUM";
				case SqlFunction.DatePartDay:
					return "DatePart(dd, {0})";
				case SqlFunction.DatePartHour:
					return "DatePart(hh, {0})";
				case SqlFunction.DatePartMinute:
					return "DatePart(mi, {0})";
				case SqlFunction.DatePartMonth:
					return "DatePart(mm, {0})";
				case SqlFunction.DatePartYear:
					return "DatePart(yyyy, {0})";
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
					return "ISNULL";
				case SqlFunction.Count:
					return "COUNT";
				case SqlFunction.Max:
					return "MAX";
				case SqlFunction.Sum:
					return "SUM";
				case SqlFunction.Min:
					return "MIN";
				case SqlFunction.NewUid:
					return "NEWID";
				case SqlFunction.Now:
					return "GetDate";
				case SqlFunction.CStr:
					return "CAST({0} as varchar(max))";
				// {0} is substituted inside the quoted literal, so it receives a bare table name,
				// not a quoted literal.
				case SqlFunction.IdentCurrent:
					return "ident_current('{0}')";
				case SqlFunction.IdentReseed:
					return "DBCC CHECKIDENT ('{0}', RESEED, {1})";
			}
			throw new NotImplementedException(GetType().Name + " lacks defintion for " + functionType + " function type");
		}

		/// <summary>
		/// {0} is the expression and {1} the length; only the character and binary types use {1},
		/// the rest ignore it. Any other type throws.
		/// </summary>
		public override string getConvertTemplate(SqlDbType dbType)
		{
			switch (dbType)
			{
				case SqlDbType.VarChar: return "CAST({0} AS VARCHAR({1}))";
				case SqlDbType.Char: return "CAST({0} AS CHAR({1}))";
				case SqlDbType.NVarChar: return "CAST({0} AS NVARCHAR({1}))";
				case SqlDbType.NChar: return "CAST({0} AS NCHAR({1}))";
				case SqlDbType.TinyInt: return "CAST({0} AS tinyint)";
				case SqlDbType.SmallInt: return "CAST({0} AS smallint)";
				case SqlDbType.Int: return "CAST({0} AS int)";
				case SqlDbType.BigInt: return "CAST({0} AS bigint)";
				case SqlDbType.Date: return "CAST({0} AS Date)";
				case SqlDbType.DateTime: return "CAST({0} AS DateTime)";
				case SqlDbType.DateTime2: return "CAST({0} AS DateTime2)";
				case SqlDbType.DateTimeOffset: return "CAST({0} AS DateTimeOffset)";
				case SqlDbType.Binary: return "CAST({0} AS BINARY({1}))";
				case SqlDbType.VarBinary: return "CAST({0} AS VARBINARY({1}))";
                case SqlDbType.UniqueIdentifier: return "CAST({0} AS uniqueidentifier)";
			}
			throw new NotImplementedException("Not implemented in mssql scripter: cast to " + dbType);
		}

		/// <summary>
		/// The DEFAULT keyword lets the server apply the column's own default, so the column name
		/// is not needed.
		/// </summary>
		public override string getDefaultValueForInsert(string ColumnName)
		{
			return "DEFAULT";
		}

		public override string Now => "GetDate()";
	    public override string UtcNow => "GetUtcDate()";
	    public override string NewUuid => "NEWID()";
	    public override bool areJoinedUpdateTablesBeforeSetClause() => false;

	    public override string asc(string str) => str;
	    /// <summary>
	    /// Converts the value to a single byte; asc above passes its argument through unchanged.
	    /// </summary>
	    public override string @char(string str) => "CONVERT(BINARY(1), " + str + ")";

	    /// <summary>
	    /// Outside Azure the database gets the custom collation or DefaultCollation and then
	    /// read-committed snapshot. On Azure no collation is set, and MAXSIZE appears only when
	    /// dbMaxSizeGb is above 0: 250 gives "CREATE DATABASE [X] (MAXSIZE = 250GB )". The plain
	    /// template simply ignores the extra format argument.
	    /// </summary>
	    public override IEnumerable<string> Script(CmdDatabaseCreate cmd)
		{
			if (Engine != SqlServerEngineEdition.Azure)
			{
				var collation = cmd.customCollation ?? DefaultCollation;
				yield return $"CREATE DATABASE {quoteColumn(cmd.dbName)} COLLATE {collation}";
				yield return getSetTransactionIsolationLevelClause(cmd.dbName);
			}
			else
			{
				const string SQLStatementMSSQLStart = "CREATE DATABASE {0} (MAXSIZE = {1}GB )";
				string statementTemplate = cmd.dbMaxSizeGb > 0 ? SQLStatementMSSQLStart : "CREATE DATABASE {0}";
				yield return string.Format(statementTemplate, quoteColumn(cmd.dbName), cmd.dbMaxSizeGb);
			}
		}

		/// <summary>
		/// ROLLBACK IMMEDIATE rolls back other sessions' open transactions and disconnects them, so
		/// the statements that follow do not wait on them.
		/// </summary>
		public string getSetSingleUserClause(string dbName)
		{
			return "ALTER DATABASE " + quoteColumn(dbName) + " SET single_user WITH ROLLBACK IMMEDIATE";
		}

		public string getSetMultiUserClause(string dbName)
		{
			return "ALTER DATABASE " + quoteColumn(dbName) + " SET multi_user";
		}

		public string getSetTransactionIsolationLevelClause(string dbName)
		{
			return "ALTER DATABASE " + quoteColumn(dbName) + " SET READ_COMMITTED_SNAPSHOT ON";
		}

		/// <summary>
		/// The rows are copied first because the accumulator is cleared and refilled with each
		/// chunk before base.Script builds the statement from it; with 2500 rows the second pass
		/// holds rows 1000 to 1999. After full enumeration the accumulator holds only the last
		/// chunk; with no rows the loop never runs and the accumulator is left as it was.
		/// </summary>
		public override IEnumerable<string> Script(CmdInsertBatch cmd)
		{
			var rows = new List<object[]>(cmd.Accumulator);
			int numberOfStatements = rows.Count / MAX_ROWS_IN_INSERT;
			if ((rows.Count % MAX_ROWS_IN_INSERT) > 0)
				numberOfStatements++;
			for (int i = 0; i < numberOfStatements; i++)
			{
				cmd.Accumulator.Clear();
				cmd.Accumulator.AddRange(rows.Skip(i * MAX_ROWS_IN_INSERT).Take(MAX_ROWS_IN_INSERT));
				foreach (string c in base.Script(cmd))
					yield return c;
			}
		}

		/// <summary>
		/// Order matters: single-user mode first so the isolation setting does not wait on other
		/// sessions, then multi_user to restore access. Azure gets no statements.
		/// </summary>
		public override IEnumerable<string> Script(CmdDatabaseEnsureSettings cmd)
		{
			if (Engine != SqlServerEngineEdition.Azure)
			{
				yield return getSetSingleUserClause(cmd.dbName);
				yield return getSetTransactionIsolationLevelClause(cmd.dbName);
				yield return getSetMultiUserClause(cmd.dbName);
			}
		}

		public override IEnumerable<string> Script(CmdServerEnsureSettings cmd)
		{
			yield break;
		}

		public override IEnumerable<string> Script(CmdSetDateTimeFormatYmd cmd)
		{
			yield return SetDateTimeFormatYmd;
		}

		/// <summary>
		/// Stops without output when there is no table, no DatabaseRecordStatus column, or
		/// partitions already exist. RANGE LEFT FOR VALUES (0) puts status values up to 0 in the
		/// first partition and larger ones in the second. The clustered index, or failing that the
		/// primary key, is widened with the status column, marked clustered, then dropped and
		/// recreated on the scheme; every other index that lacks the column is widened and rebuilt
		/// without the partition clause. Note that the table's index objects are changed in place.
		/// </summary>
		public override IEnumerable<string> Script(CmdCreateRecordStatusPartition cmd)
		{
			if (cmd.Table == null) yield break;
			if (!cmd.Table.HasDatabaseRecordStatus()) yield break;
			if (cmd.Table.Partitions.Any()) yield break;

			if (cmd.CreatePartitionSchema)
			{
				string partitionFunction = $"DatabaseRecordStatus_PF";
				yield return $"CREATE PARTITION FUNCTION {partitionFunction} (int) AS RANGE LEFT FOR VALUES (0)";
				yield return $"CREATE PARTITION SCHEME DatabaseRecordStatusPartition AS PARTITION {partitionFunction} ALL TO ('PRIMARY')";
			}

			// SingleOrDefault throws if more than one index is flagged clustered, or, with none
			// clustered, more than one is a primary key.
			var clusteredIndex = cmd.Table.Indices.SingleOrDefault(i => i.IsClustered)
				?? cmd.Table.Indices.SingleOrDefault(i => i.IsPrimaryKey);
			if (clusteredIndex == null)
				yield break;

			if (!clusteredIndex.Columns.Any(c => c.Name.Equals("DatabaseRecordStatus", StringComparison.OrdinalIgnoreCase)))
				clusteredIndex.Columns.Add(new TableIndexOnColumn("DatabaseRecordStatus"));
			clusteredIndex.IsClustered = true;

			var drop = new CmdIndexDrop(cmd.Table.Name, clusteredIndex);
			foreach (var c in drop.getSQL(this))
				yield return c;

			var create = new CmdIndexCreate(clusteredIndex, cmd.Table)
			{
				mssqlWithPartition = "DatabaseRecordStatusPartition(DatabaseRecordStatus)"
			};
			foreach (var c in create.getSQL(this))
				yield return c;

			foreach (var index in cmd.Table.Indices.Where(i => !Equals(i, clusteredIndex)))
			{
				if (!index.Columns.Any(c => c.Name.Equals("DatabaseRecordStatus", StringComparison.OrdinalIgnoreCase)))
				{
					index.Columns.Add(new TableIndexOnColumn("DatabaseRecordStatus"));
					foreach (var c in new CmdIndexDrop(cmd.Table.Name, index).getSQL(this))
						yield return c;
					foreach (var c in new CmdIndexCreate(index, cmd.Table).getSQL(this))
						yield return c;
				}
			}
		}

		/// <summary>
		/// A leading # makes SQL Server create a session-local temporary table; the same name is
		/// used for defaults and indexes in Script(CmdTableCreate).
		/// </summary>
		public override string GetTableName(CmdTableCreate cmd)
		{
			if (!cmd.IsTemporary) return cmd.Name;
			return "#" + cmd.Name;
		}

	    public override IEnumerable<string> Script(CmdDatabaseDrop cmd)
		{
			yield return "ALTER DATABASE " + quoteColumn(cmd.dbName) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
			yield return "DROP DATABASE " + quoteColumn(cmd.dbName);
		}

		/// <summary>
		/// The type change comes first under the old name, and sp_rename runs only when the
		/// definition's name differs; the definition is scripted with NoDefault because ALTER
		/// COLUMN cannot carry a DEFAULT clause.
		/// </summary>
		public override IEnumerable<string> Script(CmdColumnAlter columnAlter)
		{
			var definition = getColumnDefinition(columnAlter.definition, columnAlter.TableName, DefaultScriptingMethod.NoDefault);
			yield return $"ALTER TABLE {quoteTable(columnAlter.TableName)} ALTER COLUMN {quoteColumn(columnAlter.ColumnName)} {definition}";
			if (columnAlter.definition.Name != columnAlter.ColumnName)
				yield return $"EXEC sp_rename '{quoteTable(columnAlter.TableName)}.{quoteColumn(columnAlter.ColumnName)}', '{columnAlter.definition.Name}', 'COLUMN'";
		}

		public override IEnumerable<string> Script(CmdColumnDefaultDrop cmd)
		{
			yield return $"ALTER TABLE {quoteTable(cmd.TableName)} DROP CONSTRAINT {quoteColumn(cmd.ConstraintName)}";
		}

		/// <summary>
		/// Fills a temporary table with the transitive closure of company parents for each viewer
		/// company. Example with companies 3→2→1: the seed insert gives (3,3,2) and (2,2,1); the
		/// first loop climbs the chain and adds (3,2,1); the second loop joins the table to itself
		/// and adds (3,3,1). Each loop's left join to c3 skips rows already present, so the loops
		/// stop once an insert adds nothing. Only rows with positive company and parent IDs take
		/// part.
		/// </summary>
		public override IEnumerable<string> Script(CmdFillCompanyRelations cmd)
		{
			string tblName = "#" + ValrirexDb.CompanyRelationsTable.Name;

			var createTable = new CmdTableCreate(ValrirexDb.CompanyRelationsTable, dbmsVersion) { IsTemporary = true };
			foreach (var q in createTable.getSQL(this))
				yield return q;

			yield return $"insert into {tblName} select CompanyID, CompanyID, ParentCompanyID from Company where CompanyID > 0 and ParentCompanyID > 0";
			yield return $@"while @@rowcount <> 0 begin
	insert into {tblName} select c1.Viewer, c2.CompanyID, c2.ParentCompanyID from {tblName} c1 
	inner join Company c2 on (c1.Parent = c2.CompanyID )
	left join {tblName} c3 on (c3.Viewer = c1.Viewer and c3.Child = c2.CompanyID and c3.Parent = c2.ParentCompanyID )
	where c2.CompanyID > 0 and c2.ParentCompanyID > 0 and c3.Viewer is null
end";
			yield return $@"while 1 > 0 begin
	insert into {tblName} select distinct c1.Viewer, c1.Child, c2.Parent from {tblName} c1 
		inner join {tblName} c2 on (c1.Viewer = c2.Viewer and c2.Child = c1.Parent )
		left join {tblName} c3 on (c3.Viewer = c1.Viewer and c3.Child = c1.Child and c3.Parent = c2.Parent )
		where c3.Viewer is null
	if @@rowcount = 0 break 
end";
		}

		/// <summary>
		/// Uses the stored constraint name or builds one, so table Orders and column Status give
		/// DF__Orders__Status.
		/// </summary>
		public override IEnumerable<string> Script(CmdColumnDefaultCreate cmd)
		{
			string constraintName = cmd.Column.Default.ConstraintName ?? ("DF__" + cmd.TableName + "__" + cmd.Column.Name);
			yield return $"ALTER TABLE {quoteTable(cmd.TableName)} ADD CONSTRAINT {quoteColumn(constraintName)} DEFAULT {getDefaultClause(cmd.TableName, cmd.Column, DefaultScriptingMethod.EnumOnlyDefault)} FOR {cmd.Column.Name}";
		}


		public override IEnumerable<string> Script(CmdColumnDrop columnDrop)
		{
			yield return $"ALTER TABLE {quoteTable(columnDrop.TableName)} DROP COLUMN {quoteColumn(columnDrop.Name)}";
		}

		public override IEnumerable<string> Script(CmdColumnCreate cmd, TableHeader table, Version dbmsVersion = null)
		{
			// Unlike ALTER COLUMN, a new column takes its inline default as the command's
			// DefaultsCreation setting chooses.
			var definition = getColumnDefinition(cmd.definition, table.Name, cmd.DefaultsCreation);
			yield return $"ALTER TABLE {quoteTable(table.Name)} ADD {cmd.definition.Name} {definition}";
		}

		/// <summary>
		/// Emits one CREATE TABLE with columns and primary-key constraints inline, then one
		/// statement per remaining index; full-text indexes are skipped here. The table name is
		/// always schema-qualified, with dbo used when SchemaName is null.
		/// </summary>
		public override IEnumerable<string> Script(CmdTableCreate cmd, Version dbmsVersion = null)
		{
			StringBuilder sql = new StringBuilder("CREATE TABLE ");

			var tableName = GetTableName(cmd);
			sql.Append(quoteTableImpl(tableName, true));
			sql.Append(" (").Append(Environment.NewLine);
			// needsComma is true once something has been written, meaning the next column or key
			// needs a leading comma.
			bool needsComma = false;

			foreach (TableColumn col in cmd.Columns)
			{
				if (needsComma)
					sql.Append(", ").Append(Environment.NewLine);
				else
					needsComma = true;

				sql.Append("  ");
				sql.Append(quoteColumn(col.Name));
				sql.Append(" ");
				// Temporary tables live in tempdb, whose default collation may differ from the
				// database's, so text columns there get an explicit collation.
				var addCollation = cmd.IsTemporary && col.canHoldText();
				sql.Append(scriptColumnDataType(col, addCollation));

				if (col.Identity)
				{
					sql.Append(" IDENTITY");
				}
				else
				{
					sql.Append(col.IsNullable ? " NULL" : " NOT NULL");
				}

				// The # form of the name is passed, which matters for the IdentCurrent default
				// that embeds the table name.
				var defClause = getDefaultClause(tableName, col, cmd.DefaultsCreation);
				if (!string.IsNullOrEmpty(defClause))
				{
					sql.Append(" DEFAULT ").Append(defClause);
				}
			}

			//primary key
			foreach (var pk in cmd.Indices.Where(x => x.IsPrimaryKey))
			{
				if (needsComma)
				{
					sql.Append(", ").Append(Environment.NewLine);
				}
				else
				{
					needsComma = true;
				}

				sql.Append("  ");

				if (!String.IsNullOrWhiteSpace( pk.Name ))
					sql.Append("constraint ").Append( quoteColumn ( pk.Name) );

				sql.Append(" primary key ");

				if (pk.IsClustered) sql.Append("clustered ");

				sql.Append("(");
				sql.AppendJoinedByComma(pk.Columns, c => quoteColumn(c.Name) + " " + (c.IsDesc ? "DESC" : "ASC"));
				sql.Append(")");
			}

			sql.Append(")");
			yield return sql.ToString();

			// Indexes
			foreach (var ind in cmd.Indices)
			{
				if (ind.IsPrimaryKey)
					continue;
				if (ind.IsFullText)
					continue;
				yield return scriptSingleIndex(ind, tableName);
			}
		}

		/// <summary>
		/// For a partitioned table with a DatabaseRecordStatus column, the index model itself is
		/// widened with that column before scripting. drop_existing on a primary key also pins it
		/// to the PRIMARY filegroup, and a partition clause is appended last, for example "... ON
		/// DatabaseRecordStatusPartition(DatabaseRecordStatus)".
		/// </summary>
		public override IEnumerable<string> Script(CmdIndexCreate cmd)
		{
			if (cmd.TableHasPartitions && cmd.TableHasDatabaseRecordStatusColumn())
			{
				// Include DatabaseRecordStatus column in all indexes for the partitioned tables
				// (because indexes must not reference columns outside of the partition column)
				if (!cmd.Index.Columns.Any(c => c.Name.Equals("DatabaseRecordStatus", StringComparison.OrdinalIgnoreCase)))
					cmd.Index.Columns.Add(new TableIndexOnColumn("DatabaseRecordStatus"));
			}
			bool isPartitionIndex = !string.IsNullOrEmpty(cmd.mssqlWithPartition);
			var sql = (scriptSingleIndex(cmd.Index, cmd.TableName, isPartitionIndex));

			if (cmd.mssqlWithDropExisting)
			{
				sql += cmd.Index.IsPrimaryKey ? " WITH (drop_existing=on) ON [Primary]" : " WITH (drop_existing=on)";
			}

			if (isPartitionIndex)
				sql = sql + " ON " + cmd.mssqlWithPartition;

			yield return sql;
		}

		/// <summary>
		/// Three shapes: a primary key on a partition scheme as an ALTER TABLE constraint; a unique
		/// constraint as an ALTER TABLE constraint; anything else, a primary key outside
		/// partitioning included, as CREATE INDEX. A full-text index has no name or column
		/// directions and needs mssqlRelatedIndexName for KEY INDEX; INCLUDE is added only for
		/// non-full-text indexes with included columns.
		/// </summary>
		private string scriptSingleIndex(TableIndex index, string tableName, bool isPartitionIndex = false)
		{
			StringBuilder query;
			if (isPartitionIndex && index.IsPrimaryKey)
			{
				query = new StringBuilder("ALTER TABLE ");
				query.Append(quoteTable(tableName));
				query.Append(" ADD CONSTRAINT ");
				query.Append(quoteColumn(index.Name));
				query.Append(" PRIMARY KEY ");
				query.Append(index.IsClustered ? "CLUSTERED " : "NONCLUSTERED ");
				query.Append(" (").AppendJoinedByComma(index.Columns, c => quoteColumn(c.Name) + " " + (c.IsDesc ? "DESC" : "ASC")).Append(")");
			}
			else if (index.IsUniqueConstraint)
			{
				query = new StringBuilder("ALTER TABLE ");
				query.Append(quoteTable(tableName));
				query.Append(" ADD CONSTRAINT ");
				query.Append(quoteColumn(index.Name));
				query.Append(" UNIQUE ");
				query.Append(" (").AppendJoinedByComma(index.Columns, c => quoteColumn(c.Name) + " " + (c.IsDesc ? "DESC" : "ASC")).Append(")");
			}
			else
			{
				query = new StringBuilder("CREATE ");
				if (index.IsFullText)
				{
					query.Append("FULLTEXT INDEX");
				}
				else
				{
					if (index.IsUnique)
					{
						query.Append("UNIQUE ");
					}

					if (index.IsClustered)
					{
						query.Append("CLUSTERED INDEX ");
					}
					else
					{
						query.Append("NONCLUSTERED INDEX ");
					}

					query.Append(quoteColumn(index.Name));
				}

				query.Append(" ON ");
				query.Append(quoteTable(tableName));

				query.Append(" (").AppendJoinedByComma(index.Columns, c => quoteColumn(c.Name) + " " + (index.IsFullText ? "" : c.IsDesc ? "DESC" : "ASC")).Append(")");

				if (index.IsFullText)
				{
					query.Append(" KEY INDEX ");
					query.Append(quoteColumn(index.mssqlRelatedIndexName));
				}
				else if (index.mssqlIncludedColumns != null)
				{
					query.Append(" INCLUDE (");
					query.AppendJoinedByComma(index.mssqlIncludedColumns, c => quoteColumn(c));
					query.Append(")");
				}
			}
			return query.ToString();
		}

		/// <summary>
		/// Constraint-backed indexes must go through ALTER TABLE DROP CONSTRAINT; a full-text index
		/// is dropped by table alone, as a table has at most one.
		/// </summary>
		public override IEnumerable<string> Script(CmdIndexDrop cmd)
		{
			if (cmd.IsPk || cmd.IsUniqueConstraint)
			{
				yield return $"ALTER TABLE {quoteTable(cmd.TableName)} DROP CONSTRAINT {quoteColumn(cmd.IndexName)}";
			}
			else if (cmd.IsFullText)
			{
				yield return $"DROP FULLTEXT INDEX ON {quoteTable(cmd.TableName)}";
			}
			else
			{
				yield return $"DROP INDEX {quoteColumn(cmd.IndexName)} ON {quoteTable(cmd.TableName)}";
			}
		}

		public override IEnumerable<string> Script(CmdTableDrop cmd)
		{
			// The # is added before quoting, so with SchemaName set a temporary table becomes
			// [schema].[#name].
			string qName = cmd.IsTemporary ? "#" + cmd.Name : cmd.Name;
			yield return "DROP TABLE " + quoteTable(qName);
		}

		public override IEnumerable<string> Script(CmdTruncate cmd)
		{
			yield return "TRUNCATE TABLE " + quoteTable(cmd.TableName);
		}

		public override IEnumerable<string> Script(CmdTableRename cmd)
		{
			// sp_rename takes the old name qualified but the new name bare; both are passed as
			// string literals.
			string oldName = SchemaName == null ? cmd.Name : SchemaName + "." + cmd.Name;
			yield return $"EXEC sp_rename {quoteLiteral(oldName)}, {quoteLiteral(cmd.NewName)}";
		}

		/// <summary>
		/// A declaration that already starts with CREATE is passed through verbatim, skipping the
		/// dialect check and the drop. Otherwise the header comes from the entity type: a view adds
		/// "AS " so Declaration holds only its query, a trigger names its table and triggering
		/// action, and unknown types keep the "??? " placeholder. With SchemaName null, view V1
		/// declared as "SELECT 1" gives "CREATE VIEW  [dbo].[V1] AS SELECT 1".
		/// </summary>
		public override IEnumerable<string> Script(CmdNonTableCreate cmd)
		{
			if (cmd.Entity.Declaration.TrimStart().StartsWith("CREATE ", StringComparison.OrdinalIgnoreCase))
			{
				yield return cmd.Entity.Declaration;
				yield break;
			}

			var entity = cmd.Entity;

			if (entity.Dialect != this.Dialect)
				throw new InvalidOperationException("Trying to create a non-table with definition on a different dialect");

			string objectType = "??? ";
			string createTemplate = "CREATE {0} {1}";
			switch (entity.Type)
			{
				case EntityType.View: objectType = "VIEW "; createTemplate = "CREATE {0} {1} AS "; break;
				case EntityType.Function: objectType = "FUNCTION "; break;
				case EntityType.Procedure: objectType = "PROCEDURE "; break;
				case EntityType.Trigger:
					var trigger = entity as Trigger;
					objectType = "Trigger";
					createTemplate =
						$"CREATE {{0}} {{1}} on {quoteTableImpl(trigger.RelatedTable, true)} for {trigger.TriggeredBy.Value} AS {Environment.NewLine}";
					break;
			}

			// The sys.objects type codes cover the function kinds, views, procedures and triggers,
			// so the drop runs only when an object of one of those kinds exists under that name.
			if (cmd.DropIfExists)
				yield return $"IF EXISTS(SELECT 1 FROM sys.objects WHERE object_id = object_id('{quoteTable(cmd.Entity.Name)}') AND type IN ('FN', 'IF', 'TF', 'FS', 'FT', 'V', 'P', 'TR')) DROP {objectType} {quoteTable(cmd.Entity.Name)}";

			var createCommand = new StringBuilder();

			createCommand.AppendFormat(createTemplate, objectType, quoteTableImpl(entity.Name, true));
			createCommand.Append(entity.Declaration);

			yield return createCommand.ToString();
		}

		/// <summary>
		/// Only triggers are handled; any other entity type throws NotImplementedException.
		/// </summary>
		public override IEnumerable<string> Script(CmdNonTableDrop cmd)
		{
			var dropCommand = new StringBuilder("DROP ");
			if (cmd.entityType == EntityType.Trigger)
			{
				dropCommand.Append("TRIGGER ").Append(quoteTable(cmd.entityName));
			}
			else
			{
				throw new NotImplementedException();
			}

			yield return dropCommand.ToString();
		}

		/// <summary>
		/// WITH NOCHECK adds the key without validating existing rows, and the second statement
		/// enables it for later changes; existing rows stay unverified. Item1 of each pair is the
		/// parent table's column and Item2 the referenced column.
		/// </summary>
		public override IEnumerable<string> Script(CmdForeignKeyCreate cmd)
		{
			var sb = new StringBuilder("ALTER TABLE ");
			sb.Append(quoteTable(cmd.ParentTable.Name));
			sb.Append(" WITH NOCHECK ADD CONSTRAINT ").Append(quoteColumn(cmd.KeyName)).Append(" FOREIGN KEY (");
			sb.AppendJoinedByComma(cmd.Columns.Select(c => c.Item1));

			sb.Append(") REFERENCES ").Append(quoteTable(cmd.ReferencedTableName)).Append(" (");
			sb.AppendJoinedByComma(cmd.Columns.Select(c => c.Item2));
			sb.Append(")");
			yield return sb.ToString();

			sb.Clear();
			sb.Append("ALTER TABLE ");
			sb.Append(quoteTable(cmd.ParentTable.Name));
			sb.Append(" CHECK CONSTRAINT ");
			sb.Append(quoteColumn(cmd.KeyName));
			yield return sb.ToString();

		}

		/// <summary>
		/// Keys marked Keep are skipped. Drops are yielded at once, while creates are buffered and
		/// yielded after the loop, so every drop precedes every create. Combinations of parent-only
		/// flags collapse to None, so their trigger names end in _0. The name uses the first key
		/// column unless it is CompanyID, then the second. The trigger fires on Update when the
		/// referenced table soft-deletes, otherwise on Delete, and no trigger is made when the body
		/// comes back null.
		/// </summary>
		public override IEnumerable<string> Script(CmdMultiFkTriggerCreate cmd)
		{
			//Each command can have 'n' foreign keys pointing to one parent table
			//So for the referred table we have to create/alter/drop all the triggers for all the keys to him

			var createCommands = new List<string>();

			foreach (var fkAdj in cmd.ForeignKeys)
			{
				if (fkAdj.NeededAction == ForeignKeyBeingAdjusted.Action.Keep)
					continue;

				if (fkAdj.NeededAction == ForeignKeyBeingAdjusted.Action.Drop)
				{
					yield return $"DROP TRIGGER {quoteTable(fkAdj.Key.backingTriggerName)}";
					continue;
				}

				var fk = fkAdj.Key;
				var scenario = fkAdj.Key.implementation.Value;
				if (scenario == TableForeignKey.Implementation.ParentHasCompanyMask ||
					scenario == TableForeignKey.Implementation.ParentHasDeletedColumn ||
					scenario == (TableForeignKey.Implementation.ParentHasCompanyMask | TableForeignKey.Implementation.ParentHasDeletedColumn))
					scenario = TableForeignKey.Implementation.None;

				var colIdx = fk.Columns[0].Item1 != "CompanyID" ? 0 : 1;
				string triggerName = $"{cmd.referencedTable.Name}_{fk.Columns[colIdx].Item1}__{fk.ParentTable}_{fk.Columns[colIdx].Item2}_{(int)scenario}";
				var script = composeForeignKeyTriggerBody(fk, cmd.referencedTable, fkAdj.ParentTable);
				var action = scenario.HasFlag(TableForeignKey.Implementation.ReferredHasDeletedColumn) ? TriggeringAction.Update : TriggeringAction.Delete;

				var trigger = new Trigger(triggerName, SqlDialect.MicrosoftSqlServer, action, cmd.referencedTable.Name, script);
				if (script != null)
				{
					createCommands.AddRange(new CmdNonTableCreate() { Entity = trigger, DropIfExists = false }.getSQL(this));
				}
			}

			foreach (var c in createCommands)
				yield return c;
		}

		/// <summary>
		/// Builds a trigger body that raises an error when parent rows still point at the deleted,
		/// or newly soft-deleted, referenced row. It returns null when the referenced primary key
		/// has no columns or every key column is CompanyID. With pairs (CompanyID, CompanyID) and
		/// (CustomerID, BAccountID), keyEq is "t.[CustomerID] = d.[BAccountID]". The body acts only
		/// when exactly one row is in deleted.
		/// </summary>
		private string composeForeignKeyTriggerBody(TableForeignKey fk, TableHeader refTable, TableHeader parentTable)
		{
			// Table refTable is pointed to by parentTable through this fk
			var primaryKey = refTable.GetPrimaryKey();

			string parentEq = string.Join(" and ", primaryKey.Columns.Select(c => $"i.[{c.Name}] = d.[{c.Name}]"));
			bool notCompanyRelated = fk.Columns.Any(c => !c.Item1.Equals("CompanyID"));
			string keyEq = string.Join(" and ", fk.Columns.Where(c => !c.Item1.Equals("CompanyID")).Select(ln => $"t.[{ln.Item1}] = d.[{ln.Item2}]"));
			if (string.IsNullOrEmpty(parentEq) || string.IsNullOrEmpty(keyEq))
				return null;

			string parentName = parentTable.Name;
			string refTableName = refTable.Name;

			StringBuilder Script = new StringBuilder();
			Script.AppendLine("  set nocount on");
			Script.AppendLine("  if (select count(*) from deleted) <> 1 return");

			var impl = fk.implementation.Value;

			string deleteRecordColPrnt = 
				parentTable.HasDatabaseDeletedRecord() ? "DeletedDatabaseRecord"
				: parentTable.HasUsrDatabaseDeletedRecord() ? "UsrDeletedDatabaseRecord"
				: null;
			// Parent rows that are themselves soft-deleted must not block the delete, so they are
			// filtered out of the match.
			if (deleteRecordColPrnt != null)
				keyEq = keyEq + " and t." + quoteColumn(deleteRecordColPrnt) + " = 0";

			// Soft delete on the referenced table: deleted and inserted are paired on the primary
			// key, and the check runs only for a row whose flag goes from 0 to 1.
			if (impl.HasFlag(TableForeignKey.Implementation.ReferredHasDeletedColumn))
			{
				string deleteColumnRef = refTable.HasDatabaseDeletedRecord() ? "DeletedDatabaseRecord" : "UsrDeletedDatabaseRecord";
				
				// With a company mask, dbo.pp_GetMatrix turns the deleted row's company and mask
				// into a set of company IDs, and parent rows in any of them count. Reading deleted
				// with flag = 0 leaves @companyID null, and so returns early, when the row was
				// already soft-deleted.
				if (impl.HasFlag(TableForeignKey.Implementation.ReferredHasCompanyMask) && notCompanyRelated)
				{
					Script.AppendLine("  declare @companyID int");
					Script.AppendLine("  declare @companyMask varbinary(max)");
					Script.AppendLine("  select @companyID = CompanyID, @companyMask = CompanyMask from deleted where " + deleteColumnRef + " = 0");
					Script.AppendLine("  if @companyID is null return");
					Script.AppendLine("  declare @matrix table (CompanyID int not null, primary key clustered (CompanyID))");
					Script.AppendLine("  insert @matrix select CompanyID from dbo.pp_GetMatrix(@companyID, @companyMask)");
					Script.AppendLine("  if exists(select * from deleted d");
					Script.AppendLine("    inner join inserted i on " + parentEq + " and d.[" + deleteColumnRef + "] = 0 and i.[" + deleteColumnRef + "] = 1");
					Script.AppendLine("    cross join @matrix m");
					Script.AppendLine("    inner join dbo.["+parentName+"] t on t.[CompanyID] = m.[CompanyID] and " + keyEq + ")");
				}
				else
				{
					Script.AppendLine("  if exists(select * from deleted d");
					Script.AppendLine("    inner join inserted i on " + parentEq + " and d.[" + deleteColumnRef + "] = 0 and i.[" + deleteColumnRef + "] = 1");
					Script.AppendLine("    inner join dbo.[" + parentName + (notCompanyRelated ? "] t on t.[CompanyID] = d.[CompanyID] and ":"] t on ") + keyEq + ")");
				}
			}
			else if (impl.HasFlag(TableForeignKey.Implementation.ReferredHasCompanyMask))
			{
				if (notCompanyRelated)
				{
					Script.AppendLine("  declare @companyID int");
					Script.AppendLine("  declare @companyMask varbinary(max)");
					Script.AppendLine("  select @companyID = CompanyID, @companyMask = CompanyMask from deleted");
					Script.AppendLine("  if @companyID is null return");
					Script.AppendLine("  declare @matrix table (CompanyID int not null, primary key clustered (CompanyID))");
					Script.AppendLine("  insert @matrix select CompanyID from dbo.pp_GetMatrix(@companyID, @companyMask)");
					Script.AppendLine("  if exists(select * from deleted d");
					Script.AppendLine("    cross join @matrix m");
					Script.AppendLine("    inner join dbo.[" + parentName + "] t on t.[CompanyID] = m.[CompanyID] and " + keyEq + ")");
				}
				else
				{
					Script.AppendLine("  if exists(select * from deleted d");
					Script.AppendLine("    inner join dbo.[" + parentName + "] t on " + keyEq + ")");
				}
			}
			else if (impl.HasFlag(TableForeignKey.Implementation.ParentHasCompanyMask))
			{
				Script.AppendLine("  if exists(select * from deleted d");
				Script.AppendLine("    inner join dbo.[" + parentName + "] t on t.[CompanyID] = d.[CompanyID] and " +keyEq + ")");
			}
			else if (impl.HasFlag(TableForeignKey.Implementation.ParentHasDeletedColumn))
			{
				Script.AppendLine("  if exists(select * from deleted d");
				Script.AppendLine("    inner join dbo.[" + parentName + (notCompanyRelated ? "] t on t.[CompanyID] = d.[CompanyID] and ":"] t on ") + keyEq + ")");
			}
			else if ((impl & TableForeignKey.Implementation.BothHasRecordStatus) != 0)
			{
				Script.AppendLine("  if exists(select * from deleted d");
				Script.AppendLine("    inner join dbo.[" + parentName + (notCompanyRelated ? "] t on t.[CompanyID] = d.[CompanyID] and " : "] t on ") + keyEq + ")");
			}
			else
				throw new InvalidOperationException("Fk " + fk.ToString() + " does not need a trigger for its implementation");

			// Quotes are doubled so the names show in single quotes, for example "'Order' exists
			// for this 'Customer'.", raised with severity 16.
			Script.AppendFormat("  raiserror('''{0}'' exists for this ''{1}''.', 16, 1){2}", parentName, refTableName, Environment.NewLine);
			return Script.ToString();
		}

		/// <summary>
		/// A key backed by a trigger is removed by dropping that trigger; otherwise the constraint
		/// is dropped from the parent table.
		/// </summary>
		public override IEnumerable<string> Script(CmdForeignKeyDrop cmd)
		{
			if (cmd.RelatedTrigger == null)
				yield return $"ALTER TABLE {quoteTable(cmd.ParentTable)} DROP {quoteColumn(cmd.KeyName)}";
			else
				yield return $"DROP TRIGGER {quoteTable(cmd.RelatedTrigger)}";
		}

		/// <summary>
		/// Copies CompanyMask onto rows of company N from the rows with the same primary key values
		/// under company -N: CompanyId 5 joins f.CompanyID = -5 and updates WHERE u.CompanyID = 5.
		/// Without a primary key nothing is yielded.
		/// </summary>
		public override IEnumerable<string> Script(CmdCopyCompanyMasks cmd)
		{
			var masks = new StringBuilder();
			masks.AppendFormat("UPDATE u SET u.{0} = f.{0} FROM", quoteColumn("CompanyMask"));
			masks.Append(quoteColumn(cmd.table.Name)).Append(" u INNER JOIN ");
			masks.Append(quoteColumn(cmd.table.Name)).Append(" f ON ");

			var pk = cmd.table.Indices.FirstOrDefault(i => i.IsPrimaryKey);
			if (pk == null) yield break;
			foreach (var col in pk.Columns)
				masks.AppendFormat("u.{0} = f.{0} and ", quoteColumn(col.Name));

			masks.AppendFormat("f.{0} = {1} ", quoteColumn("CompanyID"), -cmd.CompanyId);
			masks.AppendFormat("WHERE u.{0} = {1}", quoteColumn("CompanyID"), cmd.CompanyId);
			yield return masks.ToString();
		}

		/// <summary>
		/// Relies on the temporary relations table filled by Script(CmdFillCompanyRelations) in the
		/// same session. For each masked table without UsrCompanyID and each unique index not
		/// ending in NoteID, the loop subtracts a viewer's access from the parent company's row
		/// when a child company's row with the same key values is visible to that viewer, and
		/// repeats until an update touches no rows. A non-null companyId limits this to one viewer.
		/// </summary>
		public override IEnumerable<string> Script(CmdAdjustMasksOnParents cmd)
		{
			string CompanyRelationTempTable = "#" + ValrirexDb.CompanyRelationsTable.Name;
			foreach (var t in cmd.Tables)
			{
				if (!t.HasCompanyMask())
					continue;

				if (t.Columns.Any(c => c.Name == "UsrCompanyID"))
					continue;

				foreach (var idx in t.Indices.Where(i => i.IsUnique))
				{
					if (idx.Name.EndsWith("NoteID", StringComparison.OrdinalIgnoreCase))
						continue;

					var updateLoopBuilder = new StringBuilder();
					updateLoopBuilder.AppendLine("declare @rc int");
					updateLoopBuilder.AppendLine("set @rc = 1");
					updateLoopBuilder.AppendLine("while @rc > 0 begin");

					updateLoopBuilder.AppendFormat("UPDATE p SET p.{0} = dbo.binaryMaskSub(p.{0}, pc.Viewer, 2) ", quoteColumn("CompanyMask"));
					updateLoopBuilder.AppendFormat("FROM {0} p INNER JOIN {1} pc on (pc.Parent = p.{2})", quoteTable(t.Name), CompanyRelationTempTable, quoteColumn("CompanyID"));
					if (cmd.companyId != null)
						updateLoopBuilder.Append(" AND pc.Viewer = " + cmd.companyId);
					updateLoopBuilder.AppendFormat(" INNER JOIN {0} c ON (pc.Child = c.{1}", quoteTable(t.Name), quoteColumn("CompanyID"));

					//append 'branch table' columns:
					foreach (var col in idx.Columns.Where(c => !"CompanyID".Equals(c.Name)))
					{
						// Nullable key columns match when both sides are NULL, because a plain
						// equality never matches NULL.
						updateLoopBuilder.AppendFormat((t.getColumnByName(col.Name).IsNullable ? " AND (p.{0} = c.{0} or c.{0} IS NULL and p.{0} IS NULL)" : " AND p.{0} = c.{0}"), quoteColumn(col.Name));
					}

					updateLoopBuilder.AppendFormat(" AND (c.{0} = pc.Viewer OR dbo.binaryMaskTest(c.{1}, pc.Viewer, 2) = 1))", quoteColumn("CompanyID"), quoteColumn("CompanyMask"));
					updateLoopBuilder.AppendFormat(" WHERE dbo.binaryMaskTest(p.{0}, pc.Viewer, 2) = 1", quoteColumn("CompanyMask"));
					updateLoopBuilder.AppendLine();
					updateLoopBuilder.AppendLine("set @rc = @@ROWCOUNT");
					updateLoopBuilder.Append("end");
					yield return updateLoopBuilder.ToString();
				}
			}
		}
		/// <summary>
		/// Maps the logical type to the column type. SmallDateTime becomes DATETIME2(0); the
		/// DateTime2 scale defaults to 0 and is capped at 7; Decimal precision defaults to 19, so
		/// Precision 0 with Scale 4 gives DECIMAL(19,4); a Size of -1 gives MAX for the
		/// variable-length types. Unmapped types throw.
		/// </summary>
		private string scriptColumnDataType(TableColumn col, bool addcollation)
		{
			string typeSQL;
			switch (col.Type)
			{
				case SqlDbType.Binary:
					typeSQL = $"BINARY({col.Size})";
					break;

				case SqlDbType.BigInt:
					typeSQL = "BIGINT";
					break;

				case SqlDbType.Bit:
					typeSQL = "BIT";
					break;

				case SqlDbType.Char:
					typeSQL = $"CHAR({col.Size})";
					break;

				case SqlDbType.SmallDateTime:
					typeSQL = "DATETIME2(0)";
					break;

				case SqlDbType.Time:
					typeSQL = "TIME";
					break;

				case SqlDbType.Date:
					typeSQL = "DATE";
					break;

				case SqlDbType.DateTime:
					typeSQL = "DATETIME";
					break;

				case SqlDbType.DateTime2:
					typeSQL = $"DATETIME2({Math.Min(7, col.Scale.GetValueOrDefault(0))})";
					break;

				case SqlDbType.Decimal:
					var precision = (col.Precision > 0 ? col.Precision : 19);
					typeSQL = !col.Scale.HasValue ? $"DECIMAL({precision})" : $"DECIMAL({precision},{col.Scale})";
					break;

				case SqlDbType.Float:
					typeSQL = "FLOAT";
					break;

				case SqlDbType.Real:
					typeSQL = "REAL";
					break;

				case SqlDbType.Image:
					typeSQL = "IMAGE";
					break;

				case SqlDbType.Int:
					typeSQL = "INT";
					break;

				case SqlDbType.TinyInt:
					typeSQL = "TINYINT";
					break;

				case SqlDbType.NChar:
					typeSQL = $"NCHAR({col.Size})";
					break;

				case SqlDbType.NText:
					typeSQL = "NTEXT";
					break;

				case SqlDbType.NVarChar:
					typeSQL = $"NVARCHAR({(col.Size == -1 ? "MAX" : col.Size.ToString())})";
					break;
				case SqlDbType.SmallInt:
					typeSQL = "SMALLINT";
					break;

				case SqlDbType.Text:
					typeSQL = "TEXT";
					break;

				case SqlDbType.Timestamp:
					typeSQL = "TIMESTAMP";
					break;

				case SqlDbType.UniqueIdentifier:
					typeSQL = "uniqueidentifier";
					break;

				case SqlDbType.VarBinary:
					typeSQL = $"VARBINARY({(col.Size == -1 ? "MAX" : col.Size.ToString())})";
					break;
				case SqlDbType.VarChar:
					typeSQL = $"VARCHAR({(col.Size == -1 ? "MAX" : col.Size.ToString())})";
					break;

				default:
					throw new NotImplementedException("MsSqlScripter: There is no conversion from logical data type " + col.Type + " to MsSQL physical type");
			}

			// guaranteed collation
			if (addcollation)
				typeSQL = typeSQL + " COLLATE " + (col.Collation ?? DefaultCollation);
			return typeSQL;
		}

		public override IEnumerable<string> CreateDistributedCacheTable()
		{
			// The Id column gets a case-sensitive collation, so keys differing only in case are
			// different rows.
			yield return "CREATE TABLE [DistributedCache] (Id NVARCHAR(449) COLLATE SQL_Latin1_General_CP1_CS_AS NOT NULL,[Value] VARBINARY(MAX) NOT NULL,ExpiresAtTime DATETIMEOFFSET NOT NULL,SlidingExpirationInSeconds BIGINT NULL,AbsoluteExpiration DATETIMEOFFSET NULL,CONSTRAINT [DistributedCache_PK] PRIMARY KEY CLUSTERED (Id))";
			yield return "CREATE NONCLUSTERED INDEX [DistributedCache_ExpiresAtTime] ON [DistributedCache] (ExpiresAtTime)";
		}

		/// <summary>
		/// IDENTITY replaces the NULL/NOT NULL marker, as identity columns cannot be nullable; no
		/// collation is added here.
		/// </summary>
		public override string getColumnDefinition(TableColumn col, string tableName, DefaultScriptingMethod discardRawValue = DefaultScriptingMethod.EnumOnlyDefault)
		{
			string res = scriptColumnDataType(col, false) + (col.Identity ? " IDENTITY" : col.IsNullable ? " NULL" : " NOT NULL");
			var def = getDefaultClause(tableName, col, discardRawValue);
			return string.IsNullOrEmpty(def) ? res : res + " DEFAULT " + def;
		}

		/// <summary>
		/// NoDefault always yields null. A None default gives its raw text only under RawValue and
		/// when that text is not blank. On Azure, SequentialId falls back to NEWID(). Any other
		/// default type throws.
		/// </summary>
		public override string getDefaultClause(string tableName, TableColumn col, DefaultScriptingMethod discardRawValue = DefaultScriptingMethod.EnumOnlyDefault)
		{
			if (discardRawValue == DefaultScriptingMethod.NoDefault)
				return null;
			switch (col.Default.Type)
			{
				case DefaultValueType.Zero:
					return "0";
				case DefaultValueType.One:
					return "1";
				case DefaultValueType.BinaryMaskZero:
					return EmptyBinaryString;
				case DefaultValueType.CurrentDateTime:
					return Now;
				case DefaultValueType.CompanyMaskNoAccess:
				case DefaultValueType.CompanyMaskReadOnly:
				case DefaultValueType.CompanyMaskReadWrite:
					return getDefaultMask(col.Default);
				case DefaultValueType.IdentCurrent:
					return $"ident_current('{tableName}')";
				case DefaultValueType.SequentialId:
					if (Engine == SqlServerEngineEdition.Azure)
						return NewUuid;
					return "NEWSEQUENTIALID()";
				case DefaultValueType.NewUuid:
					return NewUuid;
				case DefaultValueType.None:
					if (discardRawValue == DefaultScriptingMethod.RawValue && !String.IsNullOrWhiteSpace(col.Default.RawValue))
						return col.Default.RawValue;
					return null;
				default:
					throw new NotImplementedException($"Didn't reflect msSQL expression for default {col.Default}" );
			}
		}

		public override string dateAdd(string date, string cnt, SqlDateInterval interval)
		{
			// The interval enum's name is used directly as the DATEADD date part.
			return $"DateAdd({interval}, {cnt}, {date})";
		}

		public override SqlDialect Dialect => SqlDialect.MicrosoftSqlServer;

	    public override string selectDbmsVersion => "SELECT SERVERPROPERTY('ProductVersion')";

	    public override string selectDbmsHostName => "SELECT SERVERPROPERTY('ServerName')";

		public override string selectDbmsPort
		{
			get 
			{
				// Reads the registry with xp_regread: the instance name, MSSQLSERVER when none is
				// set, leads to the instance key, whose IPAll TcpPort value is returned with the
				// server name.
				return @"DECLARE @InstanceName nvarchar(50)
DECLARE @value VARCHAR(100)
DECLARE @RegKey nvarchar(500)

SET @InstanceName=CONVERT(nVARCHAR,isnull(SERVERPROPERTY('INSTANCENAME'),'MSSQLSERVER'))
EXECUTE xp_regread @rootkey = 'HKEY_LOCAL_MACHINE', @key = 'SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL', @value_name = @InstanceName, @value = @value OUTPUT 
SET @RegKey='SOFTWARE\Microsoft\Microsoft SQL Server\'+@value+'\MSSQLServer\SuperSocketNetLib\TCP\IPAll'
EXECUTE xp_regread @rootkey = 'HKEY_LOCAL_MACHINE', @key = @RegKey, @value_name = 'TcpPort', @value = @value OUTPUT 
Select @@SERVERNAME as ServerName, @value as PortNumber";
			}
		}

		public override string selectDatabaseNames => "SELECT name FROM sys.databases ORDER BY 1";

	    public override string selectDatabaseVersion => "SELECT COALESCE([ComponentName], 'Application'), COALESCE([ComponentType], 'P'), [Version], [Hash] FROM [Version]";

	    /// <summary>
	    /// For the older Version table layout, Type is read as the component name and every row is
	    /// given component type 'P'.
	    /// </summary>
	    public override string selectDatabaseVersionOld => "SELECT [Type], 'P', [Version], [Hash] FROM [Version]";

	    public override string selectTables => "SELECT [name] FROM sys.tables ORDER BY name";

	    public override string selectViews => "SELECT [name] FROM sys.views ORDER BY name";

	    /// <summary>
	    /// {0} and {1} take quoted string literals for the table and column names.
	    /// </summary>
	    public override string selectOneIfTableHasColumn => "SELECT 1 FROM sys.columns c where c.object_id = object_id({0}) and c.name = {1}";

	    public override string selectDataserverFiles => "SELECT physical_name FROM sys.master_files";

	    public override char[] EscapedCharsInStringLiterals => charsToEscape;

	    /// <summary>
	    /// An explicit isUnicode wins; otherwise null gives no prefix, and any character above 0x80
	    /// asks for N, so "café" gets N while "abc" does not.
	    /// </summary>
	    protected override string getPrefixForStringLiteral(string value, bool? isUnicode = null)
		{
			if (isUnicode.HasValue) return isUnicode.Value ? "N" : string.Empty;
			if (value == null) return string.Empty;

			int len = value.Length;
			for (int i = 0; i < len; i++)
			{
				if (value[i] > 0x80)
					return "N";
			}
			return string.Empty;
		}

        /// <summary>
        /// Single quotes are doubled. T-SQL drops a backslash followed by a line break inside a
        /// literal, so one more backslash and line break is written before the original break:
        /// backslash-LF becomes backslash, backslash, LF, LF, and the server reads it back as
        /// backslash-LF. The CR-LF case first removes the CR already written.
        /// </summary>
        protected override void escapeString(StringBuilder escaped, string unescaped, int startPos = 0)
        {
            int len = unescaped.Length;
            for (int i = startPos; i < len; i++)
            {
                char c = unescaped[i];
                switch (c)
                {
                    case '\n':
                        if (i > 1 && unescaped[i - 1] == '\\')
                            escaped.Append("\\\n");
                        else if (i > 2 && unescaped[i - 1] == '\r' && unescaped[i - 2] == '\\')
                            escaped.Remove(escaped.Length - 1, 1).Append("\\\r\n\r");
                        break;
                    case '\'':
                        escaped.Append("''");
                        continue;
                }
                escaped.Append(c);
            }
        }

		/// <summary>
		/// Builds the literal rows as a UNION ALL derived table, the first row carrying the column
		/// aliases, left-joins it to the target on every primary key column and inserts only rows
		/// whose first key column finds no match. Identity columns are left out on both sides. It
		/// needs at least one row and a primary key with a column. A key of (CompanyID, OrderNbr)
		/// joins on "(olddata.[CompanyID] = newdata.[CompanyID]) AND (olddata.[OrderNbr] =
		/// newdata.[OrderNbr])".
		/// </summary>
		protected override string scriptInsertSkipDuplicates(CmdInsertBatch cmd)
		{
			var insert = new StringBuilder("INSERT INTO ");

			insert.Append(quoteTable(cmd.TableName));
			insert.Append("(");
			insert.AppendJoinedByComma(cmd.Columns.Where(col => !skipColumnForInsert(col) && !col.Identity), col => quoteColumn(col.Name));
			insert.Append(") SELECT ");
			insert.AppendJoinedByComma(cmd.Columns.Where(col => !skipColumnForInsert(col) && !col.Identity), col => "newdata." + quoteColumn(col.Name));
			insert.Append(" FROM (");

			var intoClauseRow = cmd.Accumulator[0];
			insert.Append("SELECT ");
			insert.AppendJoinedByComma(intoClauseRow, cmd.Columns,
				(cell, col, sb) => writeValueToQuery(sb, col.Type, cell, cmd.parameters).Append(" AS ").Append(quoteColumn(col.Name)),
				(c, v) => !v.Identity);

			foreach (object[] row in cmd.Accumulator.Skip(1))
			{
				insert.AppendLine();
				insert.Append("UNION ALL SELECT ");
				insert.AppendJoinedByComma(row, cmd.Columns, (cell, col, sb) => writeValueToQuery(sb, col.Type, cell, cmd.parameters), (c, v) => !v.Identity);
			}

			var firstKeyColumn = cmd.PrimaryKey.Columns.First();
			insert.Append(") newdata LEFT JOIN ").Append(quoteTable(cmd.TableName)).Append(" olddata ON (");
			insert.AppendJoined(cmd.PrimaryKey.Columns, string.Empty, ") AND (", c => $"olddata.{quoteColumn(c.Name)} = newdata.{quoteColumn(c.Name)}");
			insert.AppendFormat(") WHERE olddata.{0} IS NULL", quoteColumn(firstKeyColumn.Name));

			return insert.ToString();
		}

		/// <summary>
		/// Writes 0x then two uppercase hex digits per byte: bytes 0A and FF give "0x0AFF", and an
		/// empty array gives "0x".
		/// </summary>
		protected override StringBuilder binaryLiteral(StringBuilder sb, byte[] blob)
		{
			sb.Append("0x");
			int len = blob.Length;
			for (int i = 0; i < len; i++)
				sb.Append(blob[i].ToString("X2"));
			return sb;
		}

        public override List<ScriptBatch> ScriptIntoBatches(string script, string fileName = null)
        {
			const string GoToken = "go";

            var batches = new List<ScriptBatch>();
            List<string> lines = new List<string>();

            var separator = new[] { Environment.NewLine, "\r", "\n" };
            var linecollection = script.Split(separator, StringSplitOptions.None);
            var startingLine = -1;
            for (var i = 0; i < linecollection.Length; i++)
            {
                var line = linecollection[i];
                if (startingLine < 0)
                    startingLine = i + 1;

				// Determine whether the line is a batch termination statement.
				if (!line.Trim().Equals(GoToken, StringComparison.OrdinalIgnoreCase))
				{
					// The following token is not a batch termination statement.
					// So add it to the block and continue with the next line.
					lines.Add(line);
				}
				else
				{
					// The token is a batch termination statement.
					if (lines.Any(l => !String.IsNullOrWhiteSpace(l)))
						batches.Add(new ScriptBatch(lines, fileName, startingLine));

					startingLine = -1;

					// Clear the buffer so that the next batch can
					// consist of a fresh set of commands.
					lines.Clear();
				}
            }

			if (lines.Any(l => !String.IsNullOrWhiteSpace(l)))
				batches.Add(new ScriptBatch(lines, fileName, startingLine));

			return batches;
		}

		public override bool isSystemDatabase(string dbName)
		{
			// Compares against the four built-in database names, ignoring case.
			return "master".Equals(dbName, StringComparison.OrdinalIgnoreCase) || "model".Equals(dbName, StringComparison.OrdinalIgnoreCase) || "msdb".Equals(dbName, StringComparison.OrdinalIgnoreCase) || "tempdb".Equals(dbName, StringComparison.OrdinalIgnoreCase);
		}

		public override string lastInsertId()
		{
			return "@@IDENTITY";
		}

		public override string collateLiteral(string literal, bool unicode)
		{
			return literal;
		}

		public string WrapInSpExecuteSql(string script)
		{
			// Runs the script as dynamic SQL, passed as a Unicode literal.
			return "exec sp_executesql N" + quoteLiteral(script);
		}

		public override bool isQuotedSchemaObjectName(string name)
        {
			// A null name gives length -1, so it and any name shorter than 2 are not quoted;
			// "[a].[b]" counts because only the two ends are checked.
			int len = name?.Length ?? -1;
			return len >= 2 && name[0] == LiteralOpenIdentifier && name[len-1] == LiteralCloseIdentifier;
        }

		/// <summary>
		/// Built-in aggregate names, matched ignoring case.
		/// </summary>
		private static readonly HashSet<string> AggregateFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"AVG", "MIN", "CHECKSUM_AGG", "SUM", "COUNT", "STDEV",
			"COUNT_BIG", "STDEVP", "GROUPING", "VAR", "GROUPING_ID", "VARP", "MAX"
		};

		public override bool isAggregateFunction(string functionName)
		{
			return AggregateFunctions.Contains(functionName);
		}

        public override IEnumerable<string> Script(CmdSignal cmd)
		{
            // Raises the message with the command's severity and state; the message goes through
            // quoteLiteral.
            yield return $"RAISERROR({quoteLiteral(cmd.Message)}, {cmd.Severity}, {cmd.State})";
		}
	}

}
