/*
 * Adds IsActive=1 to every Widget element, found ignoring case, that has no IsActive attribute.
 * Widgets that already have one keep their value.
 */
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class Dashboard_v5 : XmlEntityUpgrader
	{
		private const string IsActiveAttributeName = "IsActive";

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool isChanged = false;
			foreach (XElement widgetElement in entity.Data.Descendants().Where(
						x => XmlHelper.HasNameIgnoreCase(x, "Widget")))
			{
				// The change is only reported for widgets that had no attribute, so a second run
				// over the same data returns false.
				if(XmlHelper.AttributeIgnoreCase(widgetElement, IsActiveAttributeName) == null)
				{
					XmlHelper.SetAttributeValueIgnoreCase(widgetElement, IsActiveAttributeName, 1);
					isChanged = true;
				}
			}

			return isChanged;
		}

		public int MaxVersionToUpgradeFrom { get; } = 20230104;

		public string EntityNameToUpgrade { get; } = "Dashboard";
		public int OrderNumber { get; } = 110;
	}
}
