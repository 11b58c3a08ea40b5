/*
 * Names one table to truncate, reports it as the affected table, and leaves the SQL to the
 * scripter; the command is classed as a data delete.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Commands.Data
{
	public class CmdTruncate : CommandBase
	{
		public readonly string TableName;

		public CmdTruncate(string tableName)
		{
			TableName = tableName;
		}
		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
			=> adapter.Script(this);

		public override string AffectedTable => TableName;

		public override CommandType CommandType => CommandType.Delete | CommandType.Data;
	}
}
