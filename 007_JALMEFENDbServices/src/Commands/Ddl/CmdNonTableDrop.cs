/*
 * Describes dropping one non-table entity, fixed at construction by name and entity type; the
 * scripter produces the SQL, and ToString shows the type, then the name.
 */
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdNonTableDrop : CommandBase {
		public readonly EntityType entityType;
		public readonly string entityName;

		/// <summary>
		/// Takes the name first, which is the reverse of the field order.
		/// </summary>
		public CmdNonTableDrop(string entityName, EntityType entityType) {
			this.entityName = entityName;
			this.entityType = entityType;
		}

        public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

        public override string ToString() {
            return string.Format("Drop {0} {1}", entityType, entityName);
        }

        public override CommandType CommandType { get { return CommandType.Delete | CommandType.Special ; } }
    }

}
