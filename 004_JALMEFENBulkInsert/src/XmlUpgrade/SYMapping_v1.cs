/*
 * Assigns a fixed GraphName to elements under SYMapping whose ScreenID is one of three screens. It
 * reports whether any element was assigned.
 */
using System;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class SYMapping_v1 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "SYMapping";
		public int MaxVersionToUpgradeFrom => 20240703;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyUpdated = false;
			
			// Sets the flag on every match, even when GraphName already held the same value.
			void UpdateGraphName(XElement node, string graphName)
			{
				node.SetAttributeValueIgnoreCase("GraphName", graphName);
				anyUpdated = true;
			}

			// Only descendants of each SYMapping element are checked, not the SYMapping element
			// itself.
			foreach (XElement mappingElement in entity.Data.DescendantsIgnoreCase("SYMapping").Descendants())
			{
				// Upper-casing makes the ScreenID match in any case. A missing ScreenID yields
				// null, which matches no case.
				string screenId = mappingElement.
					GetAttributeValueIgnoreCase("ScreenID")?.ToUpperInvariant();
				
				switch (screenId)
				{
					case "SM201020":
						UpdateGraphName(mappingElement, "JALMEFEN.SiteMap.Graph.ModernAccessByScreen");
						break;
					case "SM201025":
						UpdateGraphName(mappingElement, "JALMEFEN.SiteMap.Graph.ModernAccessByRole");
						break;
					case "SM201055":
						UpdateGraphName(mappingElement, "JALMEFEN.SiteMap.Graph.ModernAccessByUser");
						break;
				}
			}

			return anyUpdated;
		}
	}
}
