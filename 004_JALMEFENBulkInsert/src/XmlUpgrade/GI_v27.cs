/*
 * Changes Value1 from "1" to "A" on GIWhere conditions whose DataFieldName is exactly
 * "AMBomItem.status"; other fields and values stay as they are.
 */
using System.Linq;
using System.Xml.Linq;

using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class GI_v27 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "GIDesign";

		public int MaxVersionToUpgradeFrom => 20230829;

		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			var hasUpgraded = false;
			// The element name comparison is exact and ignores no namespace, unlike the
			// case-ignoring helpers in the other upgraders.
			foreach (var element in entity.Data.Descendants().Where(x => x.Name == "GIWhere"))
			{
				if (element.Attribute("DataFieldName")?.Value != "AMBomItem.status")
				{
					continue;
				}

				var val = element.Attribute("Value1");
				if (val != null && !string.IsNullOrEmpty(val.Value) && val.Value == "1")
				{
					val.Value = "A";
					hasUpgraded = true;
				}
			}

			return hasUpgraded;
		}
	}
}
