/*
 * Trims surrounding whitespace from the OpenBrackets and CloseBrackets attributes of GIWhere and
 * GIOn elements, so " ((" becomes "((".
 */
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

using JALMEFEN.BulkInsert.XmlUpgrade.Utils;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public class GI_v22_Brackets : XmlEntityUpgrader
    {
        public string EntityNameToUpgrade => "GIDesign";
        public int MaxVersionToUpgradeFrom => 20210430;
        public int OrderNumber => 100;

        public bool Upgrade(XmlEntityBeingUpgraded entity)
        {
            // Elements are matched by local name, ignoring case, so an element in any XML
            // namespace qualifies.
            bool isAppropriateElement(XElement element)
            {
                string elementName = element.Name.LocalName;

                return elementName.Equals("GIWhere", System.StringComparison.OrdinalIgnoreCase)
                    || elementName.Equals("GIOn", System.StringComparison.OrdinalIgnoreCase);
            }

            bool hasUpgraded = false;

            foreach (XElement element in entity.Data.Descendants().Where(x => isAppropriateElement(x)))
            {
                // The attribute names themselves must match exactly, including case.
                var openBrackets = element.Attribute("OpenBrackets");

                if(openBrackets != null)
                {
                    openBrackets.Value = openBrackets.Value.Trim();
                    // This flag is set whenever the attribute exists, even if trimming left the
                    // value unchanged, so the upgrader reports a change for any element that has
                    // brackets.
                    hasUpgraded = true;
                }

                var closeBrackets = element.Attribute("CloseBrackets");

                if (closeBrackets != null)
                {
                    closeBrackets.Value = closeBrackets.Value.Trim();
                    hasUpgraded = true;
                }
            }

            return hasUpgraded;
        }
    }
}
