using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// Does not provide nesting constraint, nested tables are from XML, parent tables are described to be somewhere in database.
	/// Joined rows sets corresponding to weak links
	/// </summary>
	public class TableLinkWeak : TableLinkBase
	{
		public TableLinkWeak(string sourceTable, string targetTable, IEnumerable<Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable) {
			if (columns != null)
				Columns.AddRange(columns);
		}

		/// <summary>
		/// Every traversal follows this link only from the target back to the source.
		/// </summary>
		public override bool CanFollowLink(LinkDirection direction, TraversingTask purpose) {
			switch (purpose) {
				case TraversingTask.ExistingDataCollection:
					return direction == LinkDirection.TargetToSource;
				case TraversingTask.OrderTopological:
					return direction == LinkDirection.TargetToSource; // optimization
				case TraversingTask.CompareAgainstXmlInMemory:
					return direction == LinkDirection.TargetToSource;
				case TraversingTask.DesicionMakerPass:
					return direction == LinkDirection.TargetToSource;
				default:
					return false;
			}
		}
	}
}
