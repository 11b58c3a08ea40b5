/*
 * Describes creating one non-table entity, shown by its type and name, for the scripter; it is
 * classed as a special create.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;

using NonTableEntity = JALMEFEN.DbServices.Model.Native.NonTableEntity;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdNonTableCreate : CommandBase {
		public NonTableEntity Entity;

        public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

        public override CommandType CommandType { get { return CommandType.Create | CommandType.Special ; } }

        public override string ToString() {
            return string.Format("Create {0} {1}", Entity.Type, Entity.Name);
        }

		/// <summary>
		/// Starts true for every new command.
		/// </summary>
		public bool DropIfExists = true;
    }

}
