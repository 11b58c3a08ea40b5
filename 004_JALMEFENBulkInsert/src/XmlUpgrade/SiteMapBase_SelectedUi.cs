/*
 * Sets SelectedUI to "D" on site map rows that carry a NodeID and whose SelectedUI is missing,
 * empty or "E". Subclasses supply the entity name and order number, and may override TableName.
 * Upgrade collects the table elements, then UpgradeSiteMapCollection walks them. Elements without
 * NodeID are treated as wrappers whose direct "row" children are processed recursively.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public abstract class SiteMapBase_SelectedUi : XmlEntityUpgrader
	{
		public abstract string EntityNameToUpgrade { get; }

		public abstract int OrderNumber { get; }

		protected virtual string TableName => "SiteMap";

		public int MaxVersionToUpgradeFrom => 20250701;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			IEnumerable<XElement> siteMapsElements = GetSiteMapElements(entity.Data);
			return UpgradeSiteMapCollection(siteMapsElements);
		}

		private bool UpgradeSiteMapCollection(IEnumerable<XElement> siteMapsElements)
		{
			bool anyUpgraded = false;

			foreach (XElement siteMapsElement in siteMapsElements)
			{
				XAttribute nodeIdAttribute = siteMapsElement.AttributeIgnoreCase("NodeID");

				if (nodeIdAttribute is null)
				{
					// Only direct child elements named "row", in any case, are followed, and their
					// changes count toward this call's result.
					anyUpgraded |= UpgradeSiteMapCollection(siteMapsElement
						.Elements()
						.Where(e => e.HasNameIgnoreCase("row")));
					continue;
				}

				XAttribute attribute = siteMapsElement.AttributeIgnoreCase("SelectedUI");

				if (attribute == null)
				{
					// A missing attribute is added with the name spelled "SelectedUI".
					siteMapsElement.Add(new XAttribute("SelectedUI", "D"));
					anyUpgraded = true;
				}
				else if (string.IsNullOrEmpty(attribute.Value) || attribute.Value == "E")
				{
					// Empty and "E" both become "D". Any other existing value, for example "M", is
					// kept and not reported as a change.
					attribute.Value = "D";
					anyUpgraded = true;
				}
			}

			return anyUpgraded;
		}

		private IEnumerable<XElement> GetSiteMapElements(XContainer node)
		{
			// Matches the table name in any letter case at any depth below the entity data.
			XElement[] tableElements = node.Descendants().Where(x => x.HasNameIgnoreCase(TableName)).ToArray();

			if (!tableElements.Any())
			{
				return node
					.Descendants().Where(e => e.HasNameIgnoreCase("row"))
					.SelectMany(r => r.Descendants().Where(x => x.HasNameIgnoreCase(TableName)));
			}

			return tableElements;
		}
	}
}
