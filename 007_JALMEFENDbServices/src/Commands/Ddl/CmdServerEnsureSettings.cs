/*
 * Describes applying server-wide settings. It carries no data of its own, so the scripter decides
 * the SQL, and it is classed as a server-variables command.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdServerEnsureSettings : CommandBase {
		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

        public override CommandType CommandType   {
            get {
                return CommandType.ServerVariables;
            }
        }

    }

}
