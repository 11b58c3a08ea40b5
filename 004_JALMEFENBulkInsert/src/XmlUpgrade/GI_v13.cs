/*
 * Swaps PadLeft and PadRight calls inside formula values of GIDesign data. Upgrade walks the
 * GIResult, GISort, GIGroupBy and GIWhere elements and passes each relevant attribute to
 * UpdateValue, which rewrites the attribute in place. Because |= always evaluates its right side,
 * every attribute is visited even after a change has been found.
 */
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;

using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class GI_v13 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "GIDesign";

		public int MaxVersionToUpgradeFrom { get { return 20190627; } }
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool hasUpgraded = false;

			foreach (var element in entity.Data.Descendants().Where(x => x.HasNameIgnoreCase("GIResult")))
			{
				hasUpgraded |= UpdateValue(element, "Field");
			}

			foreach (var element in entity.Data.Descendants().Where(x => x.HasNameIgnoreCase("GISort")))
			{
				hasUpgraded |= UpdateValue(element, "DataFieldName");
			}

			foreach (var element in entity.Data.Descendants().Where(x => x.HasNameIgnoreCase("GIGroupBy")))
			{
				hasUpgraded |= UpdateValue(element, "DataFieldName");
			}

			foreach (var element in entity.Data.Descendants().Where(x => x.HasNameIgnoreCase("GIWhere")))
			{
				hasUpgraded |= UpdateValue(element, "Value1");
				hasUpgraded |= UpdateValue(element, "Value2");
			}
			
			return hasUpgraded;
		}

        /// <summary>
        /// Only values starting with "=" are treated as formulas; missing, empty or plain values
        /// are left alone and give false.
        /// </summary>
        private bool UpdateValue(XElement row, string attributeName)
        {
            var attr = row.Attribute(attributeName);

            bool updated = false;

            if (attr != null && !string.IsNullOrEmpty(attr.Value))
            {
                if (attr.Value.StartsWith("=", System.StringComparison.OrdinalIgnoreCase))
                {
                    string newValue = attr.Value;

                    // The swap goes through a temporary name so the PadRight step cannot turn the
                    // new calls back: "=PadLeft([A],5)" becomes "=PadRightTEMP([A],5)", which the
                    // PadRight step skips because TEMP follows the name, and it ends as
                    // "=PadRight([A],5)".
                    newValue = Regex.Replace(newValue, "PadLeft\\(", "PadRightTEMP(", RegexOptions.IgnoreCase);
                    // Each pattern also has a form with exactly one space before the bracket;
                    // other spacing is not matched.
                    newValue = Regex.Replace(newValue, "PadLeft \\(", "PadRightTEMP (", RegexOptions.IgnoreCase);

                    newValue = Regex.Replace(newValue, "PadRight\\(", "PadLeft(", RegexOptions.IgnoreCase);
                    newValue = Regex.Replace(newValue, "PadRight \\(", "PadLeft (", RegexOptions.IgnoreCase);

                    newValue = Regex.Replace(newValue, "PadRightTEMP\\(", "PadRight(", RegexOptions.IgnoreCase);
                    newValue = Regex.Replace(newValue, "PadRightTEMP \\(", "PadRight (", RegexOptions.IgnoreCase);

                    // A change is reported only when the rewritten text differs from the old text
                    // beyond letter case.
                    updated = !string.Equals(attr.Value, newValue, System.StringComparison.OrdinalIgnoreCase);

                    if (updated)
                        attr.Value = newValue;
                }
            }

            return updated;
        }
	}
}
