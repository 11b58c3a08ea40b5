using System;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// does not nest two tables, but provides an opportunity to the Nested table to set a specific column of the parent table with any value that is provided to the nested.
	/// UnitableScreen for example is an incomplete link to Unitable that copies the known Application to the file being attached - content of which is not required to be unique.
	/// * if there is a violation NOT CAUSED by the link, then the action is skipped (intersection with the slave-side join check condition SkippedViolation)
	/// * if there is a violation CAUSED by the link, then the action becomes Insert both for Nested-related and master-related
	/// * if there is no violations, then the master row is rewritten and there is only one statement acting every time. If there is no MERGE, then there is no violation at all
	/// </summary>
	public class TableLinkWeakToParent : TableLinkWeak
	{
		public TableLinkWeakToParent(string sourceTable, string targetTable, IEnumerable<Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable, columns) {
		}

		public override bool CanFollowLink(LinkDirection direction, TraversingTask purpose) {
			return purpose == TraversingTask.ExistingDataCollection && direction == LinkDirection.TargetToSource;
		}

		/// <summary>
		/// With an existing counterpart row, both Drop and Insert become Skip, whatever the
		/// "updateable" setting would be on a master link.
		/// </summary>
		public override bool ReplaceAction(ref PerRowAction action, bool isRowFromDatabase, bool existsCounterpartRow) {
			if (action == PerRowAction.Drop && existsCounterpartRow) {
				action = PerRowAction.Skip;
				return true;
			}
			if (action == PerRowAction.Insert && existsCounterpartRow) {
				action = PerRowAction.Skip;
				return true;
			}

			return false;
		}

		/// <summary>
		/// The value flows the other way: the child's column value is written into the parent row.
		/// </summary>
		protected override void LinkColumnToParent(int ixRefd, object[] parentRow, int ixThis, object[] row) {
			parentRow[ixRefd] = row[ixThis];
		}
	}
}
