/*
 * Describes creating one physical foreign key from a parent table to a referenced table. The key
 * name, tables and column pairs are fixed at construction, and the scripter builds the SQL from
 * them.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    /// <summary>
    /// Create a physical foreign key.
    /// </summary>
    public class CmdForeignKeyCreate : CommandBase {
		public readonly string KeyName;
		public readonly TableHeader ParentTable;
		public readonly string ReferencedTableName;
		/// <summary>
		/// Holds pairs of column names, one pair per key column, in the order given.
		/// </summary>
		public readonly List<Tuple<string, string>> Columns;

		/// <summary>
		/// Optional index name on the parent table, set after construction rather than through the
		/// constructor.
		/// </summary>
		public string mysql_IndexNameOnParentTable;

		public CmdForeignKeyCreate(string keyName, TableHeader parentTable, string referencedTableName, List<Tuple<string, string>> columns ) {
			this.KeyName = keyName;
			this.ParentTable = parentTable;
			this.ReferencedTableName = referencedTableName;
			this.Columns = columns;
		}

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

		public override CommandType CommandType { get { return CommandType.Create | CommandType.ForeignKey; } }

        public override string ToString() {
            // Reads ParentTable.Name, so the parent table must not be null for display or for
            // AffectedTable.
            return string.Format("Create FK: {0} -> {1}", ParentTable.Name, ReferencedTableName);
        }

		public override string AffectedTable { get { return ParentTable.Name; } }
    }

}
