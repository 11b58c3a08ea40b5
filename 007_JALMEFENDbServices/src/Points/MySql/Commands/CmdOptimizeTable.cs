/*
 * Wraps a single OPTIMIZE TABLE statement for one MySQL table, with the name quoted by the
 * scripter. The command is tagged as a special table update and requests a timeout of 100 instead
 * of the base value.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MySql.Commands
{
	public class CmdOptimizeTable : CommandBase
	{
		public readonly string TableName;

		public CmdOptimizeTable(string tableName)
		{
			TableName = tableName;
		}

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			yield return "OPTIMIZE TABLE " + adapter.quoteTable(TableName);
		}

		public override CommandType CommandType
		{
			get { return CommandType.Update | CommandType.Table | CommandType.Special; }
		}

		public override int TimeOutRequested
		{
			get { return 100; }
		}
	}
}
