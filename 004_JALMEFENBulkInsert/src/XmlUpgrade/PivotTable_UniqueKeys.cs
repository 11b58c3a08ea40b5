/*
 * Replaces the unique keys of the PivotTable layout entry with Name and ScreenID.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public class PivotTable_UniqueKeys : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "PivotTable";
		public int MaxVersionToUpgradeFrom => 20240815;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			// Single throws unless exactly one layout entry is named PivotTable in any case; after
			// that the method always returns true.
			var node = entity.Layout.Where(x => String.Equals(x.Name, "PivotTable", StringComparison.OrdinalIgnoreCase)).Single();
			node.UniqueKeys = new HashSet<string>() { "Name", "ScreenID" };
			return true;
		}
	}
}
