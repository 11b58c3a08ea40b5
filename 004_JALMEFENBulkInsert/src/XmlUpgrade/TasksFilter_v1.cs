/*
 * Moves saved filters from screen EP404000 to EP4040PL. It selects every element that has a
 * FilterID and whose ScreenID is exactly "EP404000", then rewrites ScreenID and renames ViewName
 * "Tasks" to "Results". It also prefixes each direct child DataField with the CRActivity name.
 * Because the selection needs the old ScreenID, a second run finds nothing to change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class TasksFilter_v1 : XmlEntityUpgrader
	{
		private const string FilterIdAttrName = "FilterID";
		private const string DataFieldAttr = "DataField";
		private const string NewScreenId = "EP4040PL";

		/// <summary>
		/// Exceptions to the default lowercase-first naming rule, looked up in any case.
		/// </summary>
		private static readonly Dictionary<string, string> DataFieldMap = new(StringComparer.OrdinalIgnoreCase)
		{
			{ "UIStatus",       $"CRActivity_uistatus" }
		};
		public string EntityNameToUpgrade => "FilterHeader";
		public int MaxVersionToUpgradeFrom => 20221031;
		public int OrderNumber => 100;

		public virtual bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyUpgraded = false;

			IEnumerable<XElement> filterElements =
				entity.Data.Descendants()
					.Where(x => x.AttributeIgnoreCase(FilterIdAttrName) != null && x
						.GetAttributeValueIgnoreCase("ScreenID") == "EP404000");

			foreach (XElement filterElement in filterElements)
			{
				// Filters are selected on this same ScreenID value, so this call reports a change
				// for every selected filter.
				anyUpgraded |= ReplaceAttributeValue(filterElement, "ScreenID", "EP404000", NewScreenId);

				anyUpgraded |= ReplaceAttributeValue(filterElement, "ViewName", "Tasks", "Results");

				// Only direct children with a DataField attribute are renamed, not deeper fields.
				foreach (XElement filterField in filterElement
					.Elements()
					.Where(x => x.AttributeIgnoreCase(DataFieldAttr) != null))
				{
					anyUpgraded |= AddDACname(filterField, "CRActivity");
				}
			}

			return anyUpgraded;
		}

		private static bool AddDACname(XElement e, string dacName)
		{
			string dataField = e.GetAttributeValueIgnoreCase(DataFieldAttr);

			if (string.IsNullOrEmpty(dataField))
			{
				return false;
			}

			if (!DataFieldMap.TryGetValue(dataField, out string value))
			{
				// The default rule lowercases the first letter: "Subject" becomes
				// "CRActivity_subject". The map sends "UIStatus" to "CRActivity_uistatus" instead
				// of "CRActivity_uIStatus".
				value = $"{dacName}_{char.ToLower(dataField[0])}{dataField.Substring(1)}";
			}

			e.SetAttributeValueIgnoreCase(DataFieldAttr, value);

			return true;
		}

		/// <summary>
		/// Rewrites the attribute only when its current value matches oldVal exactly, and reports
		/// whether it did.
		/// </summary>
		private static bool ReplaceAttributeValue(XElement e, string attrName, string oldVal, string newVal)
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
