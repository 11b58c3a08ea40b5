/*
 * Rebuilds or disables one named index on a SQL Server table with ALTER INDEX. A disable is always
 * emitted. A rebuild is emitted only when the scripter's RebuildIndexes flag is set, so when that
 * flag is off, enabling produces no SQL at all.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Native;

using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	public class CmdEnableIndex : CommandDbSpecific<MsSqlScripter>
	{
		public readonly string TableName;
		public readonly string IndexName;
		public readonly bool IsEnable;

		public CmdEnableIndex(string tableName, string indexName, bool enable = true)
		{
			TableName = tableName;
			IndexName = indexName;
			IsEnable = enable;
		}
		/// <summary>
		/// Takes only the index's Name from the TableIndex.
		/// </summary>
		public CmdEnableIndex(string tableName, TableIndex index, bool enable = true) : this(tableName, index.Name, enable)
		{ }

		public override CommandType CommandType { get { return CommandType.Create | CommandType.Index | CommandType.Special; } }
		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			// The operands are bools, so the non-short-circuit & gives the same result as &&.
			if (!sql.RebuildIndexes & IsEnable)
			{
				yield break;
			}
			yield return string.Format("ALTER INDEX {0} ON {1} {2}", sql.quoteColumn(IndexName), sql.quoteTable(TableName),
										IsEnable ? "REBUILD" : "DISABLE");
		}

	}
}
