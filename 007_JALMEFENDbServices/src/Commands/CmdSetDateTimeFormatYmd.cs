/*
 * A data-free special command whose SQL comes entirely from the scripter's Script overload for
 * this command type.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Commands
{
	public class CmdSetDateTimeFormatYmd : CommandBase
	{
		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			return adapter.Script(this);
		}

		public override CommandType CommandType => CommandType.Special;
	}
}
