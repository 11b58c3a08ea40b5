/*
 * Upgrades each FilterHeader element that carries a FilterID by adding a filter order attribute
 * and then converting the FilterID to a GUID, using shared helper methods for both steps.
 */
using System.Linq;
using System.Xml.Linq;

using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public class GI_v16 : XmlEntityUpgrader
    {
        public string EntityNameToUpgrade => "GIDesign";

        public int MaxVersionToUpgradeFrom { get { return 20200713; } }
        public int OrderNumber => 100;

        public bool Upgrade(XmlEntityBeingUpgraded entity)
        {
            bool hasUpgraded = false;

            foreach (var node in entity.Data.Descendants().Where(x =>
                x.HasNameIgnoreCase("FilterHeader") && x.AttributeIgnoreCase("FilterID") != null ))
            {
                // The order attribute is added before the ID is rewritten, and |= keeps both calls
                // running for every header.
                hasUpgraded |= FilterHeader_v1.AddFilterOrderAttribute(node);
                hasUpgraded |= FilterIdBase_v1.ChangeFilterIdAttributeToGuid(node);
            }

            return hasUpgraded;
        }
    }
}
