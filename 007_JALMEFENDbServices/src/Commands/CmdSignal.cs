/*
 * Carries a message, severity and state for the scripter's Script overload to turn into SQL. The
 * command is flagged as both Database and Special.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Commands
{
	public class CmdSignal : CommandBase
	{
		public readonly string Message;
		public readonly int Severity;
		public readonly int State;

		public CmdSignal(string message, int severity, int state)
		{
			this.Message = message;
			this.Severity = severity;
			this.State = state;
		}

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			return adapter.Script(this);
		}

		public override CommandType CommandType => CommandType.Database | CommandType.Special;
	}
}
