/*
 * Describes dropping a table by name, possibly a temporary one that needs a session; the scripter
 * builds the SQL.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdTableDrop : CommandBase {
		public string Name ;
		public bool IsTemporary;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

		/// <summary>
		/// A null or empty name leaves Name null, so it can be set afterwards by an initializer.
		/// </summary>
		public CmdTableDrop(string name = null) {
			if (!String.IsNullOrEmpty(name)) {
				this.Name = name;
			}
		}

        public override CommandType CommandType { get { return CommandType.Delete | CommandType.Table ; } }

        public override string ToString() {
            return string.Format("DROP TABLE `{0}`", Name);
        }

        /// <summary>
        /// Temporary tables are tied to a session, so the drop must run in the same one.
        /// </summary>
        public override bool requiresSession() {
            return IsTemporary;
        }

		public override string AffectedTable { get { return Name; } }
    }

}
