/*
 * Shared upgrade for the MUI tables inside an entity. It finds elements whose local name is one of
 * TableNames, in any case, and passes each to AuditFieldsHelper.TryAddFields once that element
 * carries an IsPortal attribute. Derived classes supply only the entity name, version bound and
 * order number.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Xml.Linq;
	using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
	using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public abstract class MUIBase_v1 : XmlEntityUpgrader
	{
		protected static readonly ReadOnlyCollection<string> TableNames =
			new List<string>()
			{
				"MUIScreen",
				"MUIWorkspace",
				"MUISubcategory",
				"MUIArea",
				"MUIFavoriteScreen",
				"MUIFavoriteTile",
				"MUIPinnedScreen",
				"MUIFavoriteWorkspace",
				"MUIUserPreferences",
				"MUITile",
			}.AsReadOnly();

		public abstract int MaxVersionToUpgradeFrom { get; }
		public abstract string EntityNameToUpgrade { get; }
		public abstract int OrderNumber { get; }

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			IEnumerable<XElement> MUINodes = entity.Data.Descendants()
				.Where(x => TableNames.Contains(x.Name.LocalName, StringComparer.OrdinalIgnoreCase));

			return UpdateMUITables(MUINodes);
		}

		private bool UpdateMUITables(IEnumerable<XElement> MUINodes)
		{
			bool anyFieldUpdated = false;

			foreach (XElement node in MUINodes)
			{
				// A node without IsPortal is treated as a container, and the method recurses into
				// its direct row children, so those rows are handled instead of the node itself.
				if (XmlHelper.AttributeIgnoreCase(node, "IsPortal") == null)
				{
					anyFieldUpdated |= UpdateMUITables(node.Elements().Where(e => XmlHelper.HasNameIgnoreCase(e, "row")));
					continue;
				}
				else
				{
					// |= evaluates its right side every time, so TryAddFields still runs on later
					// nodes after an earlier one returned true.
					anyFieldUpdated |= AuditFieldsHelper.TryAddFields(node);
				}
			}

			return anyFieldUpdated;
		}
	}
}
