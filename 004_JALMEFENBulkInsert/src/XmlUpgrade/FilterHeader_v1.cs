/*
 * Copies each numeric FilterID into a new FilterOrder attribute, then lets the base class turn
 * FilterID into a GUID.
 */
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	/// <summary>
	/// Adds FilterOrder attribute to full FilterHeader aka Filter export
	/// </summary>
	public class FilterHeader_v1 : FilterIdBase_v1
	{
		internal const string FilterOrder = "FilterOrder";

		public override string EntityNameToUpgrade => "FilterHeader";

		public override bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			var changed = false;

			foreach (var e in entity.Data.Descendants().Where(x => x.AttributeIgnoreCase(FilterIdAttrName) != null)) 
			{
				changed |= AddFilterOrderAttribute(e);
			}
			// This must run after the loop: once the base converts FilterID to a GUID, it no
			// longer parses as a long and FilterOrder would be skipped. For example, FilterID "42"
			// yields FilterOrder "42" first.
			changed |= base.Upgrade(entity);
			return changed;
		}

		internal static bool AddFilterOrderAttribute(XElement e)
		{
			if (long.TryParse(e.GetAttributeValueIgnoreCase(FilterIdAttrName), out var filterId))
			{
				e.SetAttributeValueIgnoreCase(FilterOrder, filterId);
				return true;
			}
			return false;
		}
	}


}
