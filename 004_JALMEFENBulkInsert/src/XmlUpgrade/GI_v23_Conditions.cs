/*
 * Trims surrounding whitespace from the Condition attribute of GINavigationCondition, GIWhere and
 * GIOn elements, so " = " becomes "=". It has the same version bound and order number as the
 * bracket-trimming upgrader.
 */
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

using JALMEFEN.BulkInsert.XmlUpgrade.Utils;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public class GI_v23_Conditions : XmlEntityUpgrader
    {
        public string EntityNameToUpgrade => "GIDesign";
        public int MaxVersionToUpgradeFrom => 20210430;
        public int OrderNumber => 100;

        public bool Upgrade(XmlEntityBeingUpgraded entity)
        {
            // Element names are compared by local name, ignoring case; the Condition attribute
            // name must match exactly.
            bool isAppropriateElement(XElement element)
            {
                string elementName = element.Name.LocalName;

                return elementName.Equals("GINavigationCondition", System.StringComparison.OrdinalIgnoreCase)
                    || elementName.Equals("GIWhere", System.StringComparison.OrdinalIgnoreCase)
                    || elementName.Equals("GIOn", System.StringComparison.OrdinalIgnoreCase);
            }

            bool hasUpgraded = false;

            foreach (XElement element in entity.Data.Descendants().Where(x => isAppropriateElement(x)))
            {
                var condition = element.Attribute("Condition");

                if(condition != null)
                {
                    condition.Value = condition.Value.Trim();
                    // Any element that has a Condition counts as upgraded, whether or not trimming
                    // changed it.
                    hasUpgraded = true;
                }
            }

            return hasUpgraded;
        }
    }
}
