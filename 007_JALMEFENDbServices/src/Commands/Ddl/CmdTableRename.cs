/*
 * Describes renaming a table from Name to NewName for the scripter; it is classed as a table
 * update.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdTableRename : CommandBase {
		public string Name ;
		public string NewName ;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

        public override CommandType CommandType { get { return CommandType.Update | CommandType.Table ; } }

        public override string ToString() {
            return string.Format("Rename table `{0}` -> `{1}`", Name, NewName);
        }

		/// <summary>
		/// Reports the old name as the affected table.
		/// </summary>
		public override string AffectedTable { get { return Name; } }
    }

}
