/*
 * Rewrites filter headers saved for screen EP404100 so they point at a new screen. For each
 * element that has a FilterID attribute and exactly this ScreenID, it swaps the screen and view
 * name, then adds a CRActivity prefix to the DataField of each child filter row.
 */
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	/// <summary>
	/// Remaps Events filter to the new screen and its CRActivity data fields.
	/// </summary>
	public class EventsFilter_v1 : XmlEntityUpgrader
	{
		private const string FilterIdAttrName = "FilterID";
		private const string DataFieldAttr = "DataField";

		private const string NewScreenId = "EP4041PL";

		/// <summary>
		/// Explicit DataField renames that bypass the generic prefix rule. The lookup ignores case,
		/// so "uistatus" also maps here.
		/// </summary>
		private static readonly Dictionary<string, string> DataFieldMap =
			new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
				{ "UIStatus", "CRActivity_uistatus" },
			};

		public string EntityNameToUpgrade => "FilterHeader";

		public int MaxVersionToUpgradeFrom => 20210719;

		public int OrderNumber => 100;

		public virtual bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			var changed = false;
			foreach (var e in entity.Data.Descendants().Where(
				x => x.AttributeIgnoreCase(FilterIdAttrName) != null && x.GetAttributeValueIgnoreCase("ScreenID") == "EP404100"))
			{
				// This is always true, because the Where clause already required this ScreenID, so
				// any matched header counts as changed.
				changed |= ReplaceAttributeValue(e, "ScreenID", "EP404100", NewScreenId);
				changed |= ReplaceAttributeValue(e, "ViewName", "Events", "Results");

				foreach (XElement filter in e.Elements().Where(x => x.AttributeIgnoreCase(DataFieldAttr) != null))
				{
					changed |= AddDACname(filter, "CRActivity");
				}
			}
			return changed;
		}

		static bool AddDACname(XElement e, string dacName)
		{
			var dataField = e.AttributeIgnoreCase(DataFieldAttr)?.Value;
			if (string.IsNullOrEmpty(dataField))
			{
				return false;
			}
			if (!DataFieldMap.TryGetValue(dataField, out var outVal))
			{
				// For example, DataField "Subject" becomes "CRActivity_subject"; only the first
				// character is lowered.
				outVal = $"{dacName}_{char.ToLower(dataField[0])}{dataField.Substring(1)}";
			}

			e.SetAttributeValueIgnoreCase(DataFieldAttr, outVal);
			return true;
		}
		static bool ReplaceAttributeValue(XElement e, string attrName, string oldVal, string newVal)
		{
			if (e.GetAttributeValueIgnoreCase(attrName) == oldVal)
			{
				e.SetAttributeValueIgnoreCase(attrName, newVal);
				return true;
			}

			return false;
		}
	}


}
