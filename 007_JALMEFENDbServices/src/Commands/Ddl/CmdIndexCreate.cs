/*
 * Describes creating an index on a table, with optional settings for dropping an existing index,
 * placing it on a partition and checking before creating; the scripter turns it into SQL.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Linq;
using System.Collections.Generic;
using System;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdIndexCreate : CommandBase {
		public readonly string TableName;
		public readonly IEnumerable<TableColumn> Columns;
		public readonly TableIndex Index;

		public bool mssqlWithDropExisting;
		public string mssqlWithPartition;

		public bool CheckBeforeCreate;

		public CmdIndexCreate(TableIndex index, string tableName, IEnumerable<TableColumn> columns = null) {
			this.TableName = tableName;
			this.Index = index;
			this.Columns = columns;
		}

		/// <summary>
		/// Takes the columns from the table header and records whether the table has any
		/// partitions. The other constructor leaves that flag false and may leave Columns null.
		/// </summary>
		public CmdIndexCreate(TableIndex index, TableHeader table)
			: this(index, table.Name, table.Columns) {
			TableHasPartitions = table.Partitions.Any();
		}

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

		public override CommandType CommandType { get { return CommandType.Create | CommandType.Index; } }

        public override string ToString() {
            // Lists the index's own columns, for example "Create index Orders.IX_Date on (Date,
            // CompanyId)".
            return string.Format("Create index {0}.{1} on ({2})", TableName, Index.Name, string.Join(", ", Index.Columns.Select(c => c.Name)));
        }

		public override string AffectedTable { get { return TableName; } }

		internal bool TableHasPartitions { get; private set; }

		/// <summary>
		/// False when no columns were given; otherwise the name match ignores case, so
		/// "databaserecordstatus" also counts.
		/// </summary>
		internal bool TableHasDatabaseRecordStatusColumn()
			=> Columns is not null && Columns.Any(c => c.Name.Equals("DatabaseRecordStatus", StringComparison.OrdinalIgnoreCase));
    }

}
