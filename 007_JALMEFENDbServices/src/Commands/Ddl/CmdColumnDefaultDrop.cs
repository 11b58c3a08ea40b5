/*
 * Describes removing a column's default constraint, identified by table, column and constraint
 * name, for the scripter to turn into SQL.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdColumnDefaultDrop : CommandBase {
		public string TableName;
		public string ColumnName ;
		public string ConstraintName ;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

		/// <summary>
		/// Leaves all three names null for an object initializer to set.
		/// </summary>
		public CmdColumnDefaultDrop() {}
		/// <summary>
		/// Takes the constraint name from the column's default, so the column passed in must carry
		/// a default.
		/// </summary>
		public CmdColumnDefaultDrop(string tableName, TableColumn column) {
			this.TableName = tableName;
			this.ColumnName = column.Name;
			this.ConstraintName = column.Default.ConstraintName;
		}

        public override CommandType CommandType { get { return CommandType.Update | CommandType.Column ; } }

        public override string ToString() {
            return string.Format("Drop default `{0}` on `{1}`.`{2}`", ConstraintName, TableName, ColumnName);
        }

		public override string AffectedTable { get { return TableName; } }
    }

}
