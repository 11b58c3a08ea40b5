/*
 * Cleans site map rows that carry a NodeID. It drops their Expanded and IsFolder attributes and
 * empties rows whose Url is missing or blank. Subclasses supply the version, entity name and order
 * number, and may override TableName. Elements without NodeID are treated as wrappers and searched
 * recursively.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public abstract class SiteMapBase_v1 : XmlEntityUpgrader
	{
		public abstract int MaxVersionToUpgradeFrom { get; }
		public abstract string EntityNameToUpgrade { get; }
		public abstract int OrderNumber { get; }

		protected virtual string TableName => "SiteMap";

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			// DescendantsIgnoreCase returns a materialized array, so clearing elements inside the
			// loop does not disturb the iteration.
			IEnumerable<XElement> siteMapsElements = entity.Data.DescendantsIgnoreCase(TableName);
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
					// Wrapper rows hold the real entries as nested rows; a change there counts as
					// a change reported by this method.
					anyUpgraded |= UpgradeSiteMapCollection(siteMapsElement
						.Elements()
						.Where(e => e.HasNameIgnoreCase("row")));
					continue;
				}

				siteMapsElement.AttributeIgnoreCase("Expanded")?.Remove();
				siteMapsElement.AttributeIgnoreCase("IsFolder")?.Remove();

				// Every row with a NodeID is reported as changed, even if neither attribute
				// existed.
				anyUpgraded = true;

				if (string.IsNullOrEmpty(siteMapsElement.AttributeIgnoreCase("Url")?.Value))
				{
					// RemoveAll strips all attributes, NodeID included, and all child nodes. The
					// now-empty element stays in the tree.
					siteMapsElement.RemoveAll();
				}
			}

			return anyUpgraded;
		}
	}
}
