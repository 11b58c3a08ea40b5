using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.DataSet;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// A link filling a non-existing columns of the attachment table with values suitable for continuous identity of UNIQUEIDENTIFIER type
	/// Description and columns - ParentColumn -> AttachmentColumn
	/// 
	/// The same link is uniqie identifier generator for a slave column shared at multiple monitorable IPX-file
	/// </summary>
	public class TableLinkNewUID : TableLinkGenerated
	{
		public TableLinkNewUID(string sourceTable, string targetTable, IEnumerable<Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable) {
			if (columns != null)
				Columns.AddRange(columns);
		}

		/// <summary>
		/// Nests only toward the "Dual" side, which IsRealTable reports as not a real table; with
		/// two real tables it never nests.
		/// </summary>
		public override bool CanBeNested(LinkDirection direction) {
			return direction == LinkDirection.SourceToTarget && !IsRealTable(LinkSide.Target)
				   || direction == LinkDirection.TargetToSource && !IsRealTable(LinkSide.Source);
		}

		public override bool CanFollowLink(LinkDirection direction, TraversingTask purpose) {
			return false;
		}

		public override bool CanPreventNestingOf(TableLinkBase otherLink, LinkDirection direction) {
			return false;
		}

		public const string DualTable = "Dual";

		/// <summary>
		/// Every call gives a new Guid, whatever the column name.
		/// </summary>
		public override object GenerateValueFor(string columnName) {
			return Guid.NewGuid();
		}

		public override bool IsRealTable(LinkSide side) {
			return !DualTable.Equals(GetTableNameFor(side), StringComparison.OrdinalIgnoreCase);
		}
	}
}
