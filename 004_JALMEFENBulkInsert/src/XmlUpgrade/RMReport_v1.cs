/*
 * Resets CellEvalOrder from "1" to "0" on every RMColumn inside an RMColumnSet whose ColumnType is
 * "0". It returns true when at least one column was changed. Element and attribute names match in
 * any letter case.
 */
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class RMReport_v1 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "RMReport";
		public int MaxVersionToUpgradeFrom => 20211015;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyUpgraded = false;
			
			foreach (XElement columnSet in entity.Data.DescendantsIgnoreCase("RMColumnSet"))
			{
				foreach (XElement column in columnSet.DescendantsIgnoreCase("RMColumn"))
				{
					// Both checks compare exact strings, so columns without ColumnType or
					// CellEvalOrder are skipped.
					if (column.AttributeIgnoreCase("ColumnType")?.Value == "0")
					{
						if (column.AttributeIgnoreCase("CellEvalOrder")?.Value == "1")
						{
							column.AttributeIgnoreCase("CellEvalOrder").SetValue(0);
							anyUpgraded = true;
						}
					}
				}
			}

			return anyUpgraded;
		}
	}
}
