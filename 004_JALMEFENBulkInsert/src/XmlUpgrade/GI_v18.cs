/*
 * Renames the ScreenID attribute of GINavigationScreen elements to Link, keeping its value and
 * namespace, and returns false for a null entity.
 */
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class GI_v18 : XmlEntityUpgrader
	{
		public int MaxVersionToUpgradeFrom => 20201013;
		public string EntityNameToUpgrade => "GIDesign";
		public int OrderNumber => 110;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool hasUpgraded = false;
			if (entity == null)
			{
				return false;
			}

			foreach (XElement navigationScreen in entity.Data.Descendants().Where(x => x.HasNameIgnoreCase("GINavigationScreen")))
			{
				// ScreenID is looked up with exact case, unlike most lookups in these upgraders.
				var screenID = navigationScreen.Attribute("ScreenID");
				if (screenID?.Value != null)
				{
					var linkAttribute = new XAttribute(XName.Get("Link", screenID.Name.NamespaceName), screenID.Value);
					// Link is appended after the element's other attributes rather than taking
					// ScreenID's position.
					navigationScreen.Add(linkAttribute);
					
					screenID.Remove();
					hasUpgraded = true;
				}
			}

			return hasUpgraded;
		}
	}
}
