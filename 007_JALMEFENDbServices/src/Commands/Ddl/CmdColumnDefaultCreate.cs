/*
 * Describes adding a default value to a column; scripting is delegated to the scripter, and any
 * failure routed through the timeout handler is ignored.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdColumnDefaultCreate : CommandBase {
		public string TableName;
		public TableColumn Column;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

		public override CommandType CommandType { get { return CommandType.Update | CommandType.Column ; } }

        public override string ToString() {
            // The arguments are placed out of order, so the output reads the default first, then
            // table.column.
            return string.Format("ColumnDefaultCreate {1} on {0}.{2}", TableName, Column.Default, Column.Name);
        }

		/// <summary>
		/// Always skips to the next query, whatever the attempt number, so this step never stops
		/// the run.
		/// </summary>
		internal override ActionOnException whatToDoOnFalseTimeout(PointDbmsBase point, ref int? lastExecResult, int iAttempt) {
			return ActionOnException.SkipToNextQuery;
		}

		public override string AffectedTable { get { return TableName; } }
    }

}
