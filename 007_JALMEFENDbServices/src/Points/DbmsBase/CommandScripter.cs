using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Complex;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Points.DbmsBase
{
	/// <summary>
	/// Renders commands and query pieces as SQL of one dialect.
	/// </summary>
	public interface CommandScripter
	{
		/// <summary>
		/// Each command may render to several statements, so every overload returns a sequence.
		/// </summary>
		IEnumerable<string> Script(CmdDatabaseCreate cmd);
		IEnumerable<string> Script(CmdDatabaseDrop cmd);
		IEnumerable<string> Script(CmdDatabaseEnsureSettings cmd);
		IEnumerable<string> Script(CmdServerEnsureSettings cmd);
		IEnumerable<string> Script(CmdSetDateTimeFormatYmd cmd);
		IEnumerable<string> Script(CmdSignal cmd);
		IEnumerable<string> Script(CmdTruncate cmd);
		IEnumerable<string> Script(CmdInsertBatch cmd);
		/// <summary>
		/// Column and table creation also take the server version, so their output can depend on
		/// it.
		/// </summary>
		IEnumerable<string> Script(CmdColumnCreate cmd, TableHeader table, Version dbmsVersion);
		IEnumerable<string> Script(CmdColumnDrop cmd);
		IEnumerable<string> Script(CmdColumnAlter cmd);
		IEnumerable<string> Script(CmdColumnDefaultCreate cmd);
		IEnumerable<string> Script(CmdColumnDefaultDrop cmd);
		IEnumerable<string> Script(CmdTableCreate cmd, Version dbmsVersion);
		IEnumerable<string> Script(CmdTableDrop cmd);
		IEnumerable<string> Script(CmdTableRename cmd);
		IEnumerable<string> Script(CmdNonTableCreate cmd);
		IEnumerable<string> Script(CmdNonTableDrop cmd);
		IEnumerable<string> Script(CmdForeignKeyCreate cmd);
		IEnumerable<string> Script(CmdForeignKeyDrop cmd);
		IEnumerable<string> Script(CmdMultiFkTriggerCreate cmd);
		IEnumerable<string> Script(CmdIndexCreate cmd);
		IEnumerable<string> Script(CmdIndexDrop cmd);
		IEnumerable<string> Script(CmdCopyCompanyMasks cmd);
		IEnumerable<string> Script(CmdAdjustMasksOnParents cmd);
		IEnumerable<string> Script(CmdFillCompanyRelations cmd);
		IEnumerable<string> Script(CmdCreateRecordStatusPartition cmd);

		/// <summary>
		/// Needed apart from Script, because the created table's name is not exposed on its own.
		/// </summary>
		string GetTableName(CmdTableCreate cmd);

		string quoteColumn(string what);
		string quoteTable(string what);
		string quoteUdf(string udfInvocation);
		/// <summary>
		/// With isUnicode null, the implementation chooses whether the literal is Unicode.
		/// </summary>
		string quoteLiteral(string value, bool? isUnicode = null);
		string collateLiteral(string literal, bool unicode);
		string binaryMaskTest(string companyMask, int company, int rights);

		string getFunctionName(SqlFunction functionType, int i);
		string getConvertTemplate(SqlDbType dbType);
		string getDefaultValueForInsert(string columnName);
		string dateAdd(string date, string cnt, SqlDateInterval interval);
		/// <summary>
		/// These return SQL expressions to embed in a statement, not evaluated values.
		/// </summary>
		string Now { get; }
		string UtcNow { get; }
		string NewUuid { get; }
		string FormatLike(string left, string right);
		string FormatNotLike(string left, string right);

		string scriptTopClauseIfApplicable(int limit);
		string scriptLimitClauseIfApplicable(int limit);
		/// <summary>
		/// These flags shape UPDATE and DELETE with joins. ScripterTests shows SQL Server naming
		/// the alias after UPDATE with FROM after SET, and MySQL naming table and alias before SET.
		/// </summary>
		bool areJoinedUpdateTablesBeforeSetClause();
		bool areJoinedUpdateTablesAllowSelfJoin();
		bool IsWithSupportedInDeleteWithJoin();
		bool IsSupportMultiTableDeleteWithLimit();
		bool IsSupportSingleTableDeleteWithLimit();
		bool UsingJoins { get; }
		bool AllowedAliasFrom { get; }
	}
}
