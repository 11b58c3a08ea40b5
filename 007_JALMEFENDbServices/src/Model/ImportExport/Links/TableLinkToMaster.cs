using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// A link pointing from the tables corresponding to slave rows to the master data (in most cases, to 'unitable')
	/// </summary>
	/// <remarks>
	/// Does not ensures any join conditions, joins to all rows existing in the master table. Thus in the general case filter condition must be used in order
	/// to make only one join row to listed in a view oparating with this table - usually the PrimaryTable of the view will be 'master' one, and a condition that
	/// forces exact join is used as a condition in Filter tag of the view definition.
	/// For example: the View "CABankTran" is limited with a link from "CABankTran" to "unitable", which has a condition unitable.Type='T' and unitable.ID=1.
	/// Unitable record has no Company reference, thus the filter "CABankTran.CompanyID=$CompanyID" is forced within the link. If CABankTran.CompanyID is NULL, the join will not select anything.
	/// </remarks>
	public class TableLinkToMaster : TableLinkWithMasterBase
	{
		public TableLinkToMaster(string sourceTable, string targetTable, IEnumerable<Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable, columns) {
		}

		/// <summary>
		/// The target holds the master data, so the master table is the side forced to be a root.
		/// </summary>
		public override LinkSide? GetSideForcedToBecomeRoot() {
			return LinkSide.Target;
		}

		public override LinkSide GetSideOfMasterData() {
			return LinkSide.Target;
		}

		/// <summary>
		/// During existing-data collection the link is only walked from the source row toward its
		/// master target; every other traversal ignores it.
		/// </summary>
		public override bool CanFollowLink(LinkDirection direction, TraversingTask purpose) {
			switch (purpose) {
				case TraversingTask.ExistingDataCollection:
					return direction == LinkDirection.SourceToTarget;
				case TraversingTask.CompareAgainstXmlInMemory:
					return false;
				default:
					return false;
			}
		}
	}
}
