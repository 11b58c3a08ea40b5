/*
 * A weak link that traversal never follows, that never nests, and that never blocks another link's
 * nesting, while it keeps its inherited column pairs for joins and projections.
 */
using System;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// A link that will never be processed
	/// </summary>
	public class TableLinkWeakNoFollow : TableLinkWeak
	{
		public TableLinkWeakNoFollow(string sourceTable, string targetTable, IEnumerable<Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable, columns) {
		}

		public override bool CanFollowLink(LinkDirection direction, TraversingTask purpose) {
			return false;
		}

		public override bool CanBeNested(LinkDirection direction) {
			return false;
		}

		public override bool CanPreventNestingOf(TableLinkBase otherLink, LinkDirection direction) {
			return false;
		}
	}
}
