/*
 * Describes applying database-level settings for a named database and schema; the scripter
 * generates the SQL, and the command is classed as both database and special.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdDatabaseEnsureSettings: CommandBase {
		public string/*!*/ dbName;
		public string/*!*/ schemaName;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

        public override CommandType CommandType {
            get {
                return CommandType.Database | CommandType.Special ;
            }
        }

    }

}
