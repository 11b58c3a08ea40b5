/*
 * Describes adding one column to an existing table. The table header and DBMS version given at
 * construction are handed to the scripter with the command. The caller fills in the column
 * definition and the defaults scripting method before scripting.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdColumnCreate : CommandBase {
		/// <summary>
		/// Passed through to the scripter so the generated SQL can depend on the server version.
		/// </summary>
		private readonly System.Version _dbmsVersion;
		private readonly TableHeader _table;
		public TableColumn definition;
		public DefaultScriptingMethod DefaultsCreation;

        public CmdColumnCreate(TableHeader table, System.Version dbmsVersion) {
			_table = table;
			_dbmsVersion = dbmsVersion;
        }

        public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this, _table, _dbmsVersion);
		}

        public override CommandType CommandType { get { return CommandType.Create | CommandType.Column ; } }

        public override string ToString() {
            return string.Format("CREATE COLUMN `{0}` in `{1}`", definition.Name, _table.Name);
        }

        public override string AffectedTable { get { return _table.Name; } }
    }

}
