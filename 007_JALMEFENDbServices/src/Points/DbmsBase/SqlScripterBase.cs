/*
 * Builds SQL text for dialect subclasses, which supply quoting, literal prefixes, escaping, binary
 * literals, paging and the per-command DDL scripts; this base combines them into value literals,
 * multi-row INSERT statements, bulk copy SELECTs and company mask filters. Values are rendered
 * through writeValueToQuery and getValueStringSqlDbType, which dispatch on the SQL or CLR type to
 * enquoteString, escapeBinary, enquoteBit and the date formats. Company masks are binary columns
 * with two bits per company and four companies per byte; binaryMaskTest, getDefaultMask and
 * GetMaskSelectQuery all rely on that layout. Binary values of 8 KB or more can go into a
 * caller-supplied list and be referenced as @p0, @p1 and so on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Model.Entities;
using System.Globalization;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Model.ImportExport;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Commands;
using static JALMEFEN.DbServices.Model.ValrirexDb;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Commands.Complex;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Points.DbmsBase
{
	/// <summary>
	/// "Script" means rendering SQL. To render SQL for particular DBMS, api has to be overridden.
	/// </summary>
	public abstract class SqlScripterBase : CommandScripter, DialectScripter
	{
		/// <summary>
		/// Sets the size of default company masks in getDefaultMask. At 0 the mask still gets one
		/// byte, because of the minimum applied there.
		/// </summary>
		public int MaxCompanyID;

		/// <summary>
		/// Each Script overload returns a sequence of statements for one command type, so a single
		/// command may expand into more than one statement.
		/// </summary>
		public abstract IEnumerable<string> Script (CmdDatabaseCreate cmd);

		public abstract IEnumerable<string> Script (CmdColumnDrop cmd);

		public abstract IEnumerable<string> Script (CmdColumnCreate cmd, TableHeader table, Version dbmsVersion);

		public abstract IEnumerable<string> Script (CmdTableCreate cmd, Version dbmsVersion);

		public abstract IEnumerable<string> Script (CmdTableDrop cmd);

		public abstract IEnumerable<string> Script (CmdTruncate cmd);

		public abstract IEnumerable<string> Script (CmdTableRename cmd);

		public abstract IEnumerable<string> Script (CmdNonTableCreate cmd);

		public abstract IEnumerable<string> Script (CmdNonTableDrop cmd);

		public abstract IEnumerable<string> Script (CmdForeignKeyCreate cmd);

		public abstract IEnumerable<string> Script(CmdMultiFkTriggerCreate cmd);

		public abstract IEnumerable<string> Script (CmdForeignKeyDrop cmd);

		public abstract IEnumerable<string> Script (CmdIndexCreate cmd);

		public abstract IEnumerable<string> Script (CmdIndexDrop cmd);

		public abstract IEnumerable<string> Script (CmdCopyCompanyMasks cmd);

		public abstract IEnumerable<string> Script (CmdAdjustMasksOnParents cmd);

		public abstract IEnumerable<string> Script (CmdDatabaseDrop cmd);

		public abstract IEnumerable<string> Script (CmdColumnAlter cmd);

		public abstract IEnumerable<string> Script (CmdColumnDefaultDrop cmd);
		public abstract IEnumerable<string> Script (CmdFillCompanyRelations cmd);
		public abstract IEnumerable<string> Script (CmdDatabaseEnsureSettings cmd);
		public abstract IEnumerable<string> Script (CmdServerEnsureSettings cmd);
		public abstract IEnumerable<string> Script(CmdSetDateTimeFormatYmd cmd);
		public abstract IEnumerable<string> Script(CmdCreateRecordStatusPartition cmd);

		/// <summary>
		/// Binaries shorter than this many bytes (8192) are always written inline. Larger ones
		/// become parameters only when escapeBinary receives a parameter list.
		/// </summary>
		private const int BINARY_TO_PARAM_THRESHOLD = 8 * 1024; // 8 KB

		/// <summary>
		/// The default dialect returns no statements, so callers get an empty sequence unless a
		/// subclass overrides this.
		/// </summary>
		public virtual IEnumerable<string> CreateDistributedCacheTable ()
		{
			return Enumerable.Empty<string> ();
		}

		public abstract string GetTableName (CmdTableCreate cmd);
		public abstract IEnumerable<string> Script (CmdColumnDefaultCreate cmd);
		public abstract IEnumerable<string> Script (CmdSignal cmd);

		public abstract string getColumnDefinition (TableColumn col, string tableName, DefaultScriptingMethod scriptDefault = DefaultScriptingMethod.EnumOnlyDefault);
		public abstract string getDefaultClause(string tableName, TableColumn col, DefaultScriptingMethod discardRawValue = DefaultScriptingMethod.EnumOnlyDefault);

		public abstract bool isCharValidInUnquotedIdentifier (char c);

		/// <summary>
		/// By default this gives the same result as quoteColumn. Dialects that change case when
		/// quoting override it.
		/// </summary>
		public virtual string quoteColumnKeepCase (string what)
		{
			return quoteColumn(what);
		}

		public abstract string quoteColumn (string what);

		public abstract string quoteTable (string what);

		public abstract string quoteDbObjectName (string what);

		public abstract bool areJoinedUpdateTablesBeforeSetClause ();

		public abstract bool canApplyOrderByToUpdates ();

		public abstract string getPagingClause (int pageSize, int offset = 0);

		public abstract string getFunctionName (SqlFunction functionType, int i);

		public abstract string getConvertTemplate (SqlDbType dbType);

		public abstract string getDefaultValueForInsert (string columnName);

		public abstract char getLiteralToOpenIdentifier ();

		public abstract char getLiteralToCloseIdentifier ();

		#region SQL functions

		public abstract string Now { get; }

		public abstract string UtcNow { get; }

		public abstract string NewUuid { get; }

		public abstract string asc (string str);

		public abstract string @char (string str);

		public abstract string dateAdd (string date, string cnt, SqlDateInterval interval);

		/// <summary>
		/// Convenience overload: the integer count is converted to text and passed to the abstract
		/// string form.
		/// </summary>
		public string dateAdd (string date, int cnt, SqlDateInterval interval)
		{
			return this.dateAdd(date, cnt.ToString(), interval);
		}

		/// <summary>
		/// Company n uses byte (n+3)/4 (1-based) and bit pair 2*((n+3)%4). For example, company 2
		/// with rights 2 gives byte 1, shift 2, mask 8, and renders "8 = &lt;byte 1 of mask&gt;
		/// &amp; 8". When rights is 0, the AND uses 3&lt;&lt;shift, so the test only holds when
		/// both bits of the pair are clear.
		/// </summary>
		public virtual string binaryMaskTest (string companyMask, int company, int rights)
		{
			int companyMaskStart = ((company + 3) / 4);
			int companyMaskShift = 2 * ((company + 3) % 4);
			int maskAfterShift = (rights << companyMaskShift);
			string restrict = Convert.ToString(maskAfterShift);
			string restrictNotZero = maskAfterShift == 0 ? Convert.ToString(3 << companyMaskShift) : restrict;
			return restrict + " = " + binaryMaskTestBitAnd(companyMask, companyMaskStart, restrictNotZero);
		}

		/// <summary>
		/// Reads one byte of the mask through substring (start sByte, length 1), turns it into a
		/// number with the dialect's asc, and ANDs it with the shifted rights text.
		/// </summary>
		protected virtual string binaryMaskTestBitAnd(string companyMask, int sByte, string maskedRights)
		{
			return bitAnd(this.asc(this.substring(companyMask, Convert.ToString(sByte), "1")), maskedRights);
		}

		/// <summary>
		/// With no items this returns a quoted empty literal. With one item it returns that item
		/// unwrapped. With two or more it wraps the comma-joined list, so a, b becomes CONCAT(a,
		/// b).
		/// </summary>
		public virtual string concat (IEnumerable<string> strs)
		{
			int i = 0;
			StringBuilder query = new StringBuilder();
			foreach (string str in strs)
			{
				if (i > 0)
				{
					query.Append(", ");
				}
				query.Append(str);
				i++;
			}
			switch (i)
			{
				case 0:
					return this.quoteLiteral("");
				case 1:
					return query.ToString();
				default:
					query.Insert(0, "CONCAT(");
					query.Append(")");
					return query.ToString();
			}
		}

		public virtual string quoteUdf(string udfInvocation)
		{
			return udfInvocation;
		}

		/// <summary>
		/// Base SQL form of substring. The int overloads below convert their numbers with ToString
		/// and then call this virtual, so dialect overrides apply to them as well.
		/// </summary>
		public virtual string substring (string str, string startPos, string length)
		{
			return string.Format("SUBSTRING({0}, {1}, {2})", str, startPos, length);
		}

		public string substring (string str, int startPos, string length)
		{
			return this.substring(str, startPos.ToString(), length);
		}

		public string substring (string str, string startPos, int length)
		{
			return this.substring(str, startPos, length.ToString());
		}

		public string substring (string str, int startPos, int length)
		{
			return this.substring(str, startPos.ToString(), length.ToString());
		}

		/// <summary>
		/// Operands are joined without added parentheses, so the precedence of the surrounding
		/// expression applies to them.
		/// </summary>
		public virtual string bitAnd (string op1, string op2)
		{
			return op1 + " & " + op2;
		}

		public virtual string bitAnd (string op1, int op2)
		{
			return bitAnd(op1, op2.ToString());
		}

		public virtual string bitOr (string op1, string op2)
		{
			return op1 + " | " + op2;
		}

		public virtual string bitOr (string op1, int op2)
		{
			return bitOr(op1, op2.ToString());
		}

		public virtual string repeat (string @char, string cnt)
		{
			return string.Format("REPEAT({0}, {1})", @char, cnt);
		}

		public virtual string repeat (string @char, int cnt)
		{
			return repeat(@char, cnt.ToString());
		}

		/// <summary>
		/// MakeCorrectDbIdentifier performs an illegal identifier / object name transformation, so that it becomes valid.
		/// </summary>
		public virtual string MakeCorrectDbIdentifier(string identifier)
		{
			return identifier;
		}

		public abstract bool isQuotedSchemaObjectName (string name);

		/// <summary>
		/// Splits on '.', strips the first and last character from each part the dialect reports as
		/// quoted, then rejoins the parts with '.'. If the dialect treats brackets as quotes,
		/// [dbo].[T] becomes dbo.T.
		/// </summary>
		public string unQuoteSchemaObject (string schemaObject)
		{
			string[] parts = schemaObject.Split(new[] { '.' });
			string result = null;
			foreach (string part in parts)
			{
				var unquotedPart = isQuotedSchemaObjectName(part) ? part.Substring(1, part.Length - 2) : part;
				result = result == null ? unquotedPart : result + '.' + unquotedPart;
			}
			return result;
		}

		/// <summary>
		/// Counts square brackets against backticks. It returns early once either count passes 60.
		/// Otherwise the larger count wins, and a tie, including a text with neither character,
		/// gives default(DbmsPlatform).
		/// </summary>
		public static DbmsPlatform detectPlatformOfScript(string text)
		{
			int squareBrackets = 0;
			int backticks = 0;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c == ']' || c == '[')
				{
					squareBrackets++;
					if (squareBrackets > 60)
						return DbmsPlatform.MicrosoftSql;
				}
				else if (c == '`')
				{
					backticks++;
					if (backticks > 60)
						return DbmsPlatform.MySql;
				}
			}
			if (squareBrackets > backticks)
				return DbmsPlatform.MicrosoftSql;
			if (backticks > squareBrackets)
				return DbmsPlatform.MySql;
			return default(DbmsPlatform);
		}

		#endregion

		#region Script restriction  condition
		/// <summary>
		/// Timestamp-role columns are left out of INSERT column lists. Script(CmdInsertBatch)
		/// applies this to both the header and every row.
		/// </summary>
		public bool skipColumnForInsert (TableColumn col)
		{
			return col.Role == ColumnRole.TimeStamp;
		}

		#endregion

		#region Write commands

		/// <summary>
		/// Appends a literal for value to sb and returns the same builder. Null and DBNull become
		/// NULL whatever the type. commandParameters is only passed on to escapeBinary, for large
		/// binaries.
		/// </summary>
		public StringBuilder writeValueToQuery (StringBuilder sb, SqlDbType type, object value, List<byte[]> commandParameters = null)
		{
			if (value == null || value == DBNull.Value)
				return sb.Append("NULL");
			switch (type)
			{
				case SqlDbType.Char:
				case SqlDbType.NChar:
				case SqlDbType.NText:
				case SqlDbType.NVarChar:
				case SqlDbType.UniqueIdentifier:
				case SqlDbType.Text:
				case SqlDbType.VarChar:
					// sb is not null here, so enquoteString appends to it and returns null instead
					// of building a separate string.
					this.enquoteString(value.ToString(), ref sb);
					break;
				case SqlDbType.Bit:
					this.enquoteBit(value, sb);
					break;
				case SqlDbType.Date:
					{
						DateTime t = (DateTime)value;
						sb.AppendFormat("'{0:0000}-{1:00}-{2:00}'", t.Year, t.Month, t.Day);
					}
					break;

				case SqlDbType.DateTime:
				case SqlDbType.DateTime2:
					// A string value is treated as already-rendered SQL and appended without
					// quoting.
					if (value is string)
					{
						sb.Append((string)value);
					}
					else
					{
						DateTime t = (DateTime)value;
						// not use quoteDateTime because this is time-critical. unfortunately both call the same TOSTRING on DateTime values
						sb.AppendFormat("'{0:0000}-{1:00}-{2:00}T{3:00}:{4:00}:{5:00}.{6:000}'", t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, t.Millisecond);
					}
					break;
				case SqlDbType.SmallDateTime:
					{
						DateTime t = (DateTime)value;
						// SmallDateTime keeps only minutes precision; the seconds are always
						// written as 00.
						sb.AppendFormat("'{0:0000}-{1:00}-{2:00}T{3:00}:{4:00}:00'", t.Year, t.Month, t.Day, t.Hour, t.Minute);
					}
					break;

				case SqlDbType.Decimal:
					// Decimal values are written with the invariant culture so the decimal
					// separator is a dot. A value that is not IConvertible raises
					// InvalidOperationException.
					if (value is IConvertible)
						sb.Append(((IConvertible)value).ToString(CultureInfo.InvariantCulture));
					else
						throw new InvalidOperationException("A value '" + value.ToString() + "' that is not IConvertible has been passed to writeValueToQuery.case Decimal");
					break;

				case SqlDbType.Float:
				case SqlDbType.Real:
					sb.Append(((IConvertible)value).ToString(CultureInfo.InvariantCulture));
					break;

				case SqlDbType.Binary:
				case SqlDbType.VarBinary:
					// May append a parameter reference instead of a literal; see escapeBinary.
					escapeBinary(sb, (byte[])value, commandParameters);
					break;
				case SqlDbType.Time:
					{
						TimeSpan time = (TimeSpan)value;
						sb.Append("'");
						// The hh format uses the hours component only, so days and fractions are
						// dropped: 1.02:03:04.5 is written as '02:03:04'.
						sb.Append(time.ToString(@"hh\:mm\:ss"));
						sb.Append("'");
						break;

					}
				case SqlDbType.BigInt:
				case SqlDbType.Int:
				case SqlDbType.SmallInt:
				case SqlDbType.TinyInt:
					// An integer-typed column may carry a byte array. That array is rendered as
					// binary instead of through Append.
					byte[] b = value as byte[];
					if (b != null)
						escapeBinary(sb, b, commandParameters);
					else
						sb.Append(value);
					break;
				default:
					sb.Append(value);
					break;

			}
			return sb;
		}


		#endregion

		#region Write query


		/// <summary>
		/// Builds SELECT 1 FROM table with optional joins and WHERE. The limit of 1 goes to both
		/// the TOP hook and the LIMIT hook; each dialect fills in one of them, and by default both
		/// are empty.
		/// </summary>
		internal string getCheckForSingleRowQuery (YaqlTable table, IEnumerable<YaqlJoin> join = null, YaqlCondition condition = null)
		{
			const int defLimit = 1;
			var query = new StringBuilder("SELECT ");
			query.Append(this.scriptTopClauseIfApplicable(defLimit));
			query.Append("1 FROM ");
			query.Append(table.ToSql(this, null));
			if (join != null)
			{
				query.AppendJoined(join, null, " ", j => j.toSql(this, null));
			}
			if (condition != null)
			{
				query.Append(" WHERE ").Append(condition.ToSql(this, null));
			}
			query.Append(this.scriptLimitClauseIfApplicable(defLimit));
			return query.ToString();
		}

		#endregion

		#region String literals

		/// <summary>
		/// Returns the text placed before the opening quote of a string literal. isUnicode null
		/// means the dialect decides from the value itself.
		/// </summary>
		protected abstract string getPrefixForStringLiteral(string value, bool? isUnicode = null);

		/// <summary>
		/// Converts the specified string to literal equivalent
		/// </summary>
		/// <param name="value">String value</param>
		/// <param name="isUnicode">True if Unicode, False if not, Null if unknown</param>
		public string quoteLiteral(string value, bool? isUnicode = null)
		{
			StringBuilder query = null;
			string prefix = this.getPrefixForStringLiteral(value, isUnicode);
			// enquoteString returns a finished string only when the value has no escapable
			// characters. Otherwise it fills query and returns null, so the ?? picks up the
			// builder's text.
			return enquoteString(value, ref query, prefix) ?? query.ToString();
		}

		public virtual string quoteGuid(Guid value)
		{
			StringBuilder query = null;
			// The Guid is written in "D" form (hyphenated, no braces). A null prefix lets
			// enquoteString ask the dialect for the prefix.
			return enquoteString(value.ToString("D"), ref query, null) ?? query.ToString();
		}

		/// <summary>
		/// Converts the specified DateTime to literal equivalent
		/// </summary>
		/// <param name="value">DateTime</param>
		public string quoteDateTime(DateTime value)
		{
			// Uses the dialect's DateTimeFormat with the invariant culture. writeValueToQuery uses
			// its own fixed format and does not come here.
			return quoteLiteral(value.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// The return value tells the caller where the result is. A string is returned only on the
		/// fast path, when sb is null and nothing needs escaping. Otherwise the literal is appended
		/// to sb, which is created if needed, and null is returned.
		/// </summary>
		protected string enquoteString (string value, ref StringBuilder sb, string prefix = null)
		{
			char quote = this.getStringQuote();
			char closingQuote = this.getStringQuote();
			if (prefix == null)
				prefix = this.getPrefixForStringLiteral(value);

			// If no character from EscapedCharsInStringLiterals occurs, the value can be quoted as
			// is.
			int firstSpecial = value.IndexOfAny(EscapedCharsInStringLiterals);
			if (firstSpecial < 0 && sb == null)
				return prefix + quote + value + closingQuote;

			if (sb == null)
				sb = new StringBuilder();

			sb.Append(prefix).Append(quote);
			if (firstSpecial < 0)
			{
				sb.Append(value);
			}
			else
			{
				// The clean prefix before the first special character is copied directly.
				// escapeString then handles the rest, starting at that position.
				if (firstSpecial > 0)
					sb.Append(value, 0, firstSpecial);
				escapeString(sb, value, firstSpecial);
			}
			sb.Append(closingQuote);
			return null;
		}

		/// <summary>
		/// The same character opens and closes string literals.
		/// </summary>
		public virtual char getStringQuote ()
		{
			return '\'';
		}

		protected virtual StringBuilder escapeBinary(StringBuilder query, byte[] data, List<byte[]> commandParameters)
		{
			if (data.Length < BINARY_TO_PARAM_THRESHOLD || commandParameters == null)
				return this.binaryLiteral(query, data);

			int paramId = commandParameters.Count;
			commandParameters.Add(data);
			return query.Append("@p").Append(paramId);
		}

		public string binaryLiteral (byte[] blob)
		{
			StringBuilder sb = new StringBuilder();
			return binaryLiteral(sb, blob).ToString();
		}

		/// <summary>
		/// Unquoted 1 or 0, used by writeValueToQuery. quotedBoolLiteral is used by
		/// getValueStringSqlDbType.
		/// </summary>
		protected virtual string escapeBool(bool value)
		{
			return value ? "1" : "0";
		}

		/// <summary>
		/// bool is used directly and an int is true when nonzero. For strings, "0", "f" and any
		/// casing of "false" give false and every other string gives true. A value of any other
		/// type keeps the initial true.
		/// </summary>
		protected StringBuilder enquoteBit(object value, StringBuilder query)
		{
			bool bitValue = true;
			if (value is bool)
				bitValue = (bool)value;
			else if (value is int)
				bitValue = ((int)value) != 0;
			else if (value is string)
				bitValue = value.ToString() != "0" && value.ToString() != "f" && value.ToString().ToLower() != "false";

			return query.Append(this.escapeBool(bitValue));

		}

		/// <summary>
		/// The default quotes the text, so bools from getValueStringSqlDbType become '1' or '0'
		/// strings unless a dialect overrides this.
		/// </summary>
		public virtual string quotedBoolLiteral(string literal)
		{
			return quoteLiteral(literal);
		}
		#endregion

		#region Paging & Tops

		public virtual bool supportsPaging(bool queryHasOrderBy)
		{
			return true;
		}

		public virtual bool pagingNeedsExplicitOrderBy()
		{
			return false;
		}

		public virtual string scriptTopClauseIfApplicable(string limit)
		{
			return String.Empty;
		}

		public virtual string scriptLimitClauseIfApplicable(string limit)
		{
			return String.Empty;
		}

		/// <summary>
		/// Limits of zero or less produce no clause. Positive limits are passed as text to the
		/// string overload, which dialects override.
		/// </summary>
		public virtual string scriptTopClauseIfApplicable(int limit)
		{
			return limit <= 0 ? String.Empty : this.scriptTopClauseIfApplicable(limit.ToString());
		}

		public virtual string scriptLimitClauseIfApplicable(int limit)
		{
			return limit <= 0 ? String.Empty : this.scriptLimitClauseIfApplicable(limit.ToString());
		}

		/// <summary>
		/// This is a getter-only auto property with no initializer, so it is false unless a
		/// subclass overrides it.
		/// </summary>
		public virtual bool UsingJoins { get; }

		#endregion


		#region Identification

		/// <summary>
		/// CaseInsensitiveLike lets a dialect put its own case-insensitive operator in place of
		/// LIKE.
		/// </summary>
		public virtual string FormatLike(string left, string right)
		{
			return left + " " + CaseInsensitiveLike + " " + right;
		}

		public virtual string FormatNotLike(string left, string right)
		{
			return left + " NOT " + CaseInsensitiveLike + " " + right;
		}

		public virtual bool areJoinedUpdateTablesAllowSelfJoin()
		{
			return true;
		}

		public virtual bool IsWithSupportedInDeleteWithJoin()
		{
			return false;
		}

		public virtual bool IsSupportMultiTableDeleteWithLimit()
		{
			return true;
		}

		public virtual bool IsSupportSingleTableDeleteWithLimit()
		{
			return true;
		}

		public virtual string EmptyBinaryString { get { return "0x"; } }
		public virtual string CaseInsensitiveLike { get; } = "LIKE";

		public virtual bool AllowedAliasFrom { get; } = true;
		public virtual Object FalseValue { get; } = "0";
		public virtual Object TrueValue { get; } = "1";
		public bool RebuildIndexes { get; set; } = true;

		#endregion

        #region Script batches
        public abstract List<ScriptBatch> ScriptIntoBatches(string script, string fileName = null);
		#endregion

		public abstract bool isSystemDatabase(string dbName);
		public abstract string lastInsertId();
		public abstract string collateLiteral(string literal, bool unicode);

		public abstract bool isAggregateFunction(String functionName);

		/// <summary>
		/// Returns true when any partition name does not start with DatabaseRecordStatusPartition
		/// (case-insensitive). A table with no partitions gives false.
		/// </summary>
		public virtual bool hasInvalidPartitions(TableHeader table)
		{
			return table.Partitions.Any(p => !p.Name.StartsWith("DatabaseRecordStatusPartition", StringComparison.OrdinalIgnoreCase));
		}

		public abstract SqlDialect Dialect { get; }

		/// <summary>
		/// The plain path yields exactly one multi-row INSERT. When SkipDuplicates is set, the
		/// whole statement is delegated to the dialect's scriptInsertSkipDuplicates.
		/// </summary>
		public virtual IEnumerable<string> Script(CmdInsertBatch cmd)
		{
			if (!cmd.SkipDuplicates)
			{
				// The same filter is used for the column list and for each row's cells, so the
				// values stay aligned with the listed columns.
				Func<TableColumn, bool> fnFilterColumn = col => !this.skipColumnForInsert(col) && (!cmd.SkipIdentityColumns || !col.Identity);
				StringBuilder query = new StringBuilder();
				query.AppendFormat("INSERT INTO {0} (", this.quoteTable(cmd.TableName));
				query.AppendJoinedByComma(cmd.Columns.Where(fnFilterColumn), col => this.quoteColumn(col.Name));
				query.Append(") VALUES ");

				// Large binaries in cells are collected into cmd.parameters and referenced as @pN
				// in the VALUES text.
				Action<object, TableColumn, StringBuilder> writeCell = (cell, col, cellSql) => this.writeValueToQuery(cellSql, col.Type, cell, cmd.parameters);
				Action<object[], StringBuilder> writeRow = (row, rowSql) => rowSql.Append("(").AppendJoinedByComma(row, cmd.Columns, writeCell, (cell, col) => fnFilterColumn(col)).Append(")");
				query.AppendJoinedByComma(cmd.Accumulator, writeRow);

				yield return query.ToString();
			}
			else
			{
				yield return this.scriptInsertSkipDuplicates(cmd);
			}
		}

		protected abstract string scriptInsertSkipDuplicates(CmdInsertBatch cmd);

		#region Binary to literal

		protected virtual string BinaryPrefix { get { return "0x"; } }

		/// <summary>
		/// Without an alias, column names are written raw and unquoted. With an alias, each column
		/// becomes quoted alias.quoted name. The database name is quoted through quoteColumn and
		/// prefixes the table.
		/// </summary>
		public string GetBulkInsertSelectQuery(string dbName, string table, string alias, string condition, IEnumerable<TableColumn> columns, IEnumerable<int> companies)
		{
			var columnNames = String.Join(", ", columns.Select(c => String.IsNullOrEmpty(alias) ? c.Name : this.quoteColumn(alias) + "." + this.quoteColumn(c.Name)));

			var conditionQuery = CreateBulkInsertConditionQuery(dbName, table, alias, condition);

			string query = String.Format(conditionQuery == null ? "SELECT {0} FROM {1}.{2} {3}" : "SELECT {0} FROM {1}.{2} {3} {4}",
				columnNames, this.quoteColumn(dbName), this.quoteTable(table), alias, conditionQuery);

			// The company filter applies only when companies are given and a CompanyID column is
			// present. Otherwise the company list is ignored. The wrapper alias gets a random
			// 32-character hex suffix.
			if (companies != null && companies.Any())
				if (columns.Any(c => String.Equals(c.Name, "CompanyID", StringComparison.CurrentCultureIgnoreCase)))
					query = String.Format("SELECT * FROM ({0}) view_{1} WHERE CompanyID in ({2})", query, Guid.NewGuid().ToString().Replace("-", ""), String.Join(", ", companies.Select(c => c.ToString()).ToArray()));

			return query;
		}

		/// <summary>
		/// Returns null for a null or blank condition. Otherwise it rewrites the condition so the
		/// table named after each JOIN or FROM is qualified with the source database.
		/// </summary>
		private string CreateBulkInsertConditionQuery(string dbName, string table, string alias, string condition)
		{
			condition = condition == null ? condition : condition.Trim();

			if (string.IsNullOrEmpty(condition))
				return null;

			//We add space after and before parentheses because it can be adjusted to table name.
			condition = condition.Replace("(", "( ").Replace(")", " )");

			// Splitting on whitespace and rejoining with single spaces also turns tabs and line
			// breaks into plain spaces.
			var words = condition.Split(new[] { " ", "\t", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < words.Length; i++)
			{
				var word = words[i];
				// With database Src, "JOIN Orders o" becomes JOIN, then quoted Src.quoted Orders,
				// then o. The padding added around parentheses keeps a table after "(" a separate
				// word.
				if ("JOIN".Equals(word, StringComparison.OrdinalIgnoreCase) || "FROM".Equals(word, StringComparison.OrdinalIgnoreCase))
				{
					words[i + 1] = string.Format("{0}.{1}", this.quoteColumn(dbName), this.quoteTable(words[i + 1]));
				}
			}

			return String.Join(" ", words);
		}

		protected abstract StringBuilder binaryLiteral (StringBuilder sb, byte[] blob);

		#endregion

		/// <summary>
		/// CompanyMaskReadOnly fills every byte with 'A' (bit pairs 10) and CompanyMaskReadWrite
		/// with 'F' (bit pairs 11); any other type fills with '0'.
		/// </summary>
		protected virtual string getDefaultMask (TableColumn.DefaultValue def)
		{
			char maskChar = def.Type == DefaultValueType.CompanyMaskReadOnly ? 'A' : def.Type == DefaultValueType.CompanyMaskReadWrite ? 'F' : '0';

			// Four companies fit in each byte, and each byte takes two hex digits. With
			// MaxCompanyID 6 this gives 2 bytes, so the mask is "FFFF" after the prefix.
			int blobsWithoutPrefix = (this.MaxCompanyID + 3) / 4;

			blobsWithoutPrefix = Math.Max(blobsWithoutPrefix, 1); //at least 1 blob
			return this.BinaryPrefix + new string(maskChar, 2 * blobsWithoutPrefix);
		}

		/// <summary>
		/// Returns a fragment, not a full query: LEFT JOINs, then a WHERE clause that refers to the
		/// alias table+position (Item and 3 give Item3). The surrounding query must define that
		/// alias.
		/// </summary>
		public string GetMaskSelectQuery(string table, TableHeader header, int company, int position, IEnumerable<int> chain)
		{
			string selfAlias = table + position;

			StringBuilder sb = new StringBuilder();
			List<string> progressiveJoinTableAliases = new List<string>();

			foreach (int ancestorCompanyID in chain)
			{
				foreach (TableIndex uindex in header.Indices.Where(x => x.IsUnique))
				{
					string companyAlias = string.Format("{0}_{1}_{2}", table, ancestorCompanyID, uindex.Name);
					// One join is added per pair of ancestor company and unique index. Its alias
					// is table_ancestor_index, and it is restricted to that ancestor's CompanyID.
					sb.AppendFormat("LEFT JOIN {0} {1} ON {1}.{2} = {3}", this.quoteTable(table), companyAlias, this.quoteColumn("CompanyID"), ancestorCompanyID);
					var columns = uindex.Columns.Select(ic => header.getColumnByName(ic.Name));
					foreach (TableColumn column in columns)
					{
						if (!String.Equals(column.Name, "CompanyID", StringComparison.InvariantCultureIgnoreCase))
						{
							sb.AppendLine();
							// Every key column except CompanyID must match. Nullable columns also
							// match when both sides are NULL, so NULL keys still find their
							// counterpart.
							sb.AppendFormat(column.IsNullable ? "\tAND ({0}.{1} = {2}.{1} OR {0}.{1} IS NULL AND {2}.{1} IS NULL)" : "\tAND {0}.{1} = {2}.{1}", selfAlias, this.quoteColumn(column.Name), companyAlias);
						}
					}
					sb.AppendLine();
					progressiveJoinTableAliases.Add(companyAlias);
				}
			}

			// Keeps rows of company position whose mask bit pair for company does not pass the
			// rights-2 test from binaryMaskTest.
			sb.AppendFormat(" WHERE {0}.{1} = {2} AND NOT {3}", selfAlias, "CompanyID", position, this.binaryMaskTest(selfAlias + ".CompanyMask", company, 2));

			if (progressiveJoinTableAliases.Any())
			{
				sb.AppendLine().Append("\t");
			}
			// Each join must find no row, which means no ancestor company already holds a row with
			// the same unique key.
			foreach (string companyAlias in progressiveJoinTableAliases)
			{
				sb.AppendFormat(" AND {0}.{1} IS NULL", companyAlias, "CompanyID");
			}

			return sb.ToString();
		}


		#region Table name and value functions

		/// <summary>
		/// Turns a CLR value into an SQL literal, choosing the quoting from the value's type and,
		/// for strings, from dbt.
		/// </summary>
		public virtual string getValueStringSqlDbType<T>(T value, SqlDbType dbt)
		{
			Type valueType = typeof(T);
			// When T is object, the boxed runtime type is used. A boxed nullable arrives as its
			// underlying type or as null.
			if (valueType == typeof(object) && value != null)
				valueType = value.GetType();

			// The reference-type and Nullable branch is the only place where a null value becomes
			// NULL.
			if (!valueType.IsValueType || valueType.Name.StartsWith("Nullable", StringComparison.Ordinal))
			{
				if (object.Equals(value, null))
					return "NULL";

				if (valueType == typeof(string))
				{
					bool? isUnicode = null;
					// N-types force a Unicode prefix and the plain char types force a non-Unicode
					// one. Other dbt values leave the choice to the dialect.
					if (dbt == SqlDbType.NVarChar || dbt == SqlDbType.NText || dbt == SqlDbType.NChar)
						isUnicode = true;
					if (dbt == SqlDbType.VarChar || dbt == SqlDbType.Text || dbt == SqlDbType.Char)
						isUnicode = false;
					return quoteLiteral(value.ToString(), isUnicode);
				}

				if (valueType == typeof(byte[]))
				{
					byte[] blob = (object)value as byte[];
					if (blob != null)
						return binaryLiteral(blob);
				}

				if (valueType == typeof(Guid?))
					return quoteGuid(((Guid?)(object)value).Value);

				if (valueType == typeof(DateTime?))
					return quoteDateTime(Convert.ToDateTime(value));

				if (valueType == typeof(bool?))
					return object.Equals(true, value) ? quotedBoolLiteral("1") : quotedBoolLiteral("0");

				// This type is always rendered as NULL, whatever its contents.
				if (valueType == typeof(PxDataReferenceIdentity))
					return "NULL";
			}
			else
			{
				if (valueType == typeof(bool))
					return object.Equals(true, value) ? quotedBoolLiteral("1") : quotedBoolLiteral("0");

				if (valueType == typeof(DateTime))
					return quoteDateTime(Convert.ToDateTime(value));

				if (valueType == typeof(double))
					return Convert.ToDouble(value).ToString(CultureInfo.InvariantCulture);

				if (valueType == typeof(decimal))
					return Convert.ToDecimal(value).ToString(CultureInfo.InvariantCulture);

				if (valueType == typeof(Guid))
					return quoteGuid((Guid)(object)value);

				if (valueType == typeof(char))
					return quoteLiteral(((char)(object)value).ToString());
			}

			// Any type not matched above, for example int or long, falls through here and is
			// written culture-invariant and unquoted.
			return ToInvariantString(value);
		}

		public abstract string selectDbmsVersion { get; }

		public abstract string selectDbmsHostName { get; }

		public abstract string selectDbmsPort { get; }

		public abstract string selectDatabaseNames { get; }

		public abstract string selectDatabaseVersion { get; }

		public abstract string selectDatabaseVersionOld { get; }

		public abstract string selectTables { get; }

		public abstract string selectViews { get; }

		public abstract string selectOneIfTableHasColumn { get; }

		public abstract string selectDataserverFiles { get; }

		#endregion

		#region Make Script From Table Header

		/// <summary>
		/// Create single index of the sql object
		/// </summary>
		/// <param name="index"> Index Element that has index name and contains the index creation details.</param>
		/// <returns>Returns create Index Sql Query</returns>
		internal virtual string TestScriptSingleIndex(TableIndex index)
		{
			return "";
		}

		/// <summary>
		/// Searches for a tableindex with a given name in a given table header
		/// </summary>
		internal virtual TableIndex GetIndexWithSameName(TableHeader table, string indexName)
		{
			// Name comparison ignores case. The result is null when no index matches.
			return table.Indices.FirstOrDefault(ax => ax.Name.Equals(indexName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Returns 0 for the timestamp default, a byte array for other 0x hex text, an empty array
		/// for BinaryMaskZero defaults or timestamp-role columns, and null otherwise.
		/// </summary>
		public virtual object GetDefaultValue(TableColumn tablecolumn, string @default)
		{

			if (String.Equals(@default, "0x7FFFFFFF", StringComparison.OrdinalIgnoreCase)) //TIMESTAMP default
			{
				return 0;
			}
			else if (@default?.StartsWith("0x") == true)
			{
				// The byte count is half the length minus the prefix: "0x0A1B" has length 6 and
				// gives two bytes, 0x0A and 0x1B. With an odd digit count the last digit is
				// ignored.
				int hex2BytesCount = (@default.Length / 2) - 1;
				byte[] defaultBinary = new byte[hex2BytesCount];
				for (int i = 0; i < hex2BytesCount; i++)
				{
					defaultBinary[i] = Convert.ToByte(@default.Substring(2 + (i * 2), 2), 16);
				}
				return defaultBinary;
			}
			else if (tablecolumn.Default.Type == DefaultValueType.BinaryMaskZero)
			{
				return new byte[0];
			}
			else
			{
				if (tablecolumn.Role == ColumnRole.TimeStamp)
				{
					return new byte[0];
				}
			}

			return null;
		}

		public virtual string FormatOrderByField(string sort, bool isDesc)
		{
			return sort + (isDesc ? " DESC" : " ASC");
		}

		#endregion

		#region CmdAlter


		public virtual bool IsValidColumnDefault(TableColumn column)
		{
			return true;
		}

		/// <summary>
		/// Format string used by quoteDateTime, applied with the invariant culture.
		/// </summary>
		protected abstract string DateTimeFormat { get; }
		/// <summary>
		/// enquoteString looks for these characters to decide whether escapeString has to run.
		/// </summary>
		public abstract char[] EscapedCharsInStringLiterals { get; }

		/// <summary>
		/// Appends the value from startPos onward to escaped, with the dialect's escaping.
		/// Characters before startPos have already been copied by enquoteString.
		/// </summary>
		protected abstract void escapeString(StringBuilder escaped, string unescaped, int startPos = 0);

		/// <summary>
		/// A null argument throws ArgumentNullException. Strings are returned unchanged;
		/// IFormattable values are formatted with the invariant culture, so 1.5 becomes "1.5" in
		/// every locale. Then IConvertible is tried, and finally plain ToString.
		/// </summary>
		static string ToInvariantString(object obj)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");

			string s = obj as string;
			if (s != null)
				return s;

			IFormattable iformattable = obj as IFormattable;
			if (iformattable != null)
				return iformattable.ToString(null, CultureInfo.InvariantCulture);

			IConvertible iconvertible = obj as IConvertible;
			if (iconvertible != null)
				return iconvertible.ToString(CultureInfo.InvariantCulture);

			return obj.ToString();
		}

		#endregion
	}
}
