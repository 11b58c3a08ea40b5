/*
 * Carries the plan for adjusting trigger-based foreign keys that point at one table. Each entry
 * pairs a parent table and key with an action to drop, create or keep it, and the scripter turns
 * the whole list into SQL.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Commands.Ddl
{
	/// <summary>
	/// Being a struct, each entry read from a list is a copy, so changing it does not change the
	/// list.
	/// </summary>
	public struct ForeignKeyBeingAdjusted
	{
		public enum Action
		{
			Drop,
			Create,
			Keep
		};

		public TableHeader ParentTable;
		public TableForeignKey Key;
		public Action NeededAction;
		public ForeignKeyBeingAdjusted(TableHeader parent, Action action, TableForeignKey key)
		{
			this.ParentTable = parent;
			this.NeededAction = action;
			this.Key = key;
		}
		public override string ToString() 
			=> $"{NeededAction}: FK {Key}";
	}

    /// <summary>
    /// Create several "FK-less" FKs.
    /// </summary>
    public class CmdMultiFkTriggerCreate : CommandBase {

		public TableHeader referencedTable ;
		public List<ForeignKeyBeingAdjusted> ForeignKeys ;

        public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
		}

        public override CommandType CommandType { get { return CommandType.Create | CommandType.ForeignKey; } }

        /// <summary>
        /// Counts entries per action; two creates, one keep and no drops give "create 2, keep 1,
        /// drop 0".
        /// </summary>
        public override string ToString() {
            return string.Format("Adjust trigger-based FKs on table `{0}`: create {1}, keep {2}, drop {3}", 
				referencedTable.Name, 
				ForeignKeys.Count(k => k.NeededAction == ForeignKeyBeingAdjusted.Action.Create), 
				ForeignKeys.Count(k => k.NeededAction == ForeignKeyBeingAdjusted.Action.Keep), 
				ForeignKeys.Count(k => k.NeededAction == ForeignKeyBeingAdjusted.Action.Drop));
        }
    }

}
