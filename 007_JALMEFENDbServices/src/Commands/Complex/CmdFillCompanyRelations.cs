/*
 * Parameterless command whose SQL comes entirely from the scripter; its flags mark it as creating
 * a table from a select, and it requires a session.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Commands.Complex
{
	public class CmdFillCompanyRelations : CommandBase
	{
		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
			=> adapter.Script(this);

		public override CommandType CommandType => CommandType.Create | CommandType.Select | CommandType.Table;

		public override bool requiresSession() => true;
	}
}
