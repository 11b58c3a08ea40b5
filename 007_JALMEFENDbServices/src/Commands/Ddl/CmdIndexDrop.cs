/*
 * Describes dropping an index. The constructor copies the index name and its primary-key,
 * full-text and unique-constraint flags so the scripter can choose the right drop statement.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdIndexDrop : CommandBase {
		public readonly string TableName;
		public readonly string IndexName;
		public readonly bool IsPk;
		public readonly bool IsFullText;
		public readonly bool IsUniqueConstraint;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

		public CmdIndexDrop(string tableName, TableIndex index) {
			this.TableName = tableName;
			this.IndexName = index.Name;
			this.IsPk = index.IsPrimaryKey;
			this.IsFullText = index.IsFullText;
			this.IsUniqueConstraint = index.IsUniqueConstraint;
		}

		public override CommandType CommandType { get { return CommandType.Delete | CommandType.Index; } }


        public override string ToString() {
            // Full-text wins over primary when both flags are set, and unique constraints get no
            // label; a primary key shows as "Drop PRIMARY index Orders.PK_Orders".
            string idxKind = IsFullText ? "FULLTEXT "
				: IsPk ? "PRIMARY "
				: string.Empty;
			return string.Format("Drop {2}index {0}.{1}", TableName, IndexName, idxKind);
        }

		public override string AffectedTable { get { return TableName; } }

    }
}
