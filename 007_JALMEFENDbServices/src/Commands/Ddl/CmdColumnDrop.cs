/*
 * Describes dropping one column, named by table and column, and hands itself to the scripter; it
 * is classed as a column delete and reports its table as the affected one.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdColumnDrop : CommandBase {
		public string TableName ;
		public string Name ;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

        public override CommandType CommandType { get { return CommandType.Delete | CommandType.Column ; } }

        public override string ToString() {
            return string.Format("DROP COLUMN `{0}` in `{1}`", Name, TableName);
        }

		public override string AffectedTable { get { return TableName; } }
    }

}
