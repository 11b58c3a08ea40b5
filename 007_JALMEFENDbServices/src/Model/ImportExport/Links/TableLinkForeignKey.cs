/*
 * Describes a plain column-pair link between two tables that is followed only when collecting
 * existing data, from target to source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	public class TableLinkForeignKey : TableLinkBase
	{
		public TableLinkForeignKey(string sourceTable, string targetTable, IEnumerable<Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable) {
			// A pair is dropped only when both names are CompanyID, ignoring case, so a pair such
			// as (CompanyID, OwnerID) is kept.
			if (columns != null)
				Columns.AddRange(columns.Where(cc => !cc.Item1.Equals("CompanyID", StringComparison.OrdinalIgnoreCase)
						|| !cc.Item2.Equals("CompanyID", StringComparison.OrdinalIgnoreCase)));
		}


		public override bool CanFollowLink(LinkDirection direction, TraversingTask purpose) {
			return purpose == TraversingTask.ExistingDataCollection && direction == LinkDirection.TargetToSource;
		}
	}
}
