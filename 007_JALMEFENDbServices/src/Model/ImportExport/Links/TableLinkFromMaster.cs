/*
 * Marks the source table as the master side of a link: that side is forced to be the root, and the
 * link is followed only from target to source while collecting existing data.
 */
namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// A link pointing from the master data (in most cases, from 'unitable')
	/// </summary>
	public class TableLinkFromMaster : TableLinkWithMasterBase
	{
		public TableLinkFromMaster(string sourceTable, string targetTable, System.Collections.Generic.IEnumerable<System.Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable, columns) {
		}

		public override LinkSide? GetSideForcedToBecomeRoot() {
			return LinkSide.Source;
		}

		public override LinkSide GetSideOfMasterData() {
			return LinkSide.Source;
		}

		public override bool CanFollowLink(LinkDirection direction, TraversingTask purpose) {
			// CompareAgainstXmlInMemory and every other purpose return false, so only
			// ExistingDataCollection can yield true.
			switch (purpose) {
				case TraversingTask.ExistingDataCollection:
					return direction == LinkDirection.TargetToSource;
				case TraversingTask.CompareAgainstXmlInMemory:
					return false;
				default:
					return false;
			}
		}
	}
}
