using JALMEFEN.BulkInsert.Installer.SysUpdates;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	/// <summary>
	/// Updates numeric FilterID attributes to GUIDs.
	/// </summary>
	public abstract class FilterIdBase_v1 : XmlEntityUpgrader
	{
		public const string FilterIdAttrName = "FilterID";

		public abstract string EntityNameToUpgrade { get; }

		public int MaxVersionToUpgradeFrom => 20200713;
		public int OrderNumber => 100;

		public virtual bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			var changed = false;

			// Every element carrying FilterID is converted, whatever its element name or nesting
			// depth.
			foreach (var e in entity.Data.Descendants().Where(x => x.AttributeIgnoreCase(FilterIdAttrName) != null)) 
			{
				changed |= ChangeFilterIdAttributeToGuid(e);
			}
			return changed;
		}

		/// <summary>
		/// Changes Numeric type of FilterID attribute to GUID type,
		/// calculated by calling Filters.ToGuid method.
		/// </summary>
		public static bool ChangeFilterIdAttributeToGuid(XElement e)
		{
			// Only values parsing as long are converted; a GUID value fails the parse, so a second
			// run changes nothing.
			if (long.TryParse(e.GetAttributeValueIgnoreCase(FilterIdAttrName), out var filterId))
			{
				// The same numeric ID always maps to the same GUID here, so references to one
				// filter stay consistent across elements.
				e.SetAttributeValueIgnoreCase(FilterIdAttrName, Filters.ToGuid(filterId));
				return true;
			}
			return false;
		}
	}


}
