/*
 * Gives every GINavigationScreen element a SortOrder copied from its LineNbr, and an IsActive flag
 * when it has none, while leaving LineNbr itself in place.
 */
using System.Linq;
using System.Xml.Linq;

using JALMEFEN.Api;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

using JALMEFEN.BulkInsert.XmlUpgrade.Utils;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public class GI_v20_NavScreens : XmlEntityUpgrader
    {
        public string EntityNameToUpgrade => "GIDesign";
        public int MaxVersionToUpgradeFrom => 20201113;
        public int OrderNumber => 100;

        public bool Upgrade(XmlEntityBeingUpgraded entity)
        {
            bool hasUpgraded = false;

            foreach (XElement element in entity.Data.Descendants().Where(x => x.HasNameIgnoreCase("GINavigationScreen")))
            {
                var lineNbr = element.AttributeIgnoreCase("LineNbr");
                if(lineNbr != null)
                {
                    // The LineNbr text is copied unchanged, so LineNbr="3" gives SortOrder="3".
                    var sortOrder = new XAttribute("SortOrder", lineNbr.Value);
                    element.Add(sortOrder);
                    hasUpgraded = true;
                }

                var isActiveAttr = element.AttributeIgnoreCase("IsActive");
                if (isActiveAttr == null)
                {
                    // A bool value is written through XmlConvert, so the attribute text is "true";
                    // an existing IsActive keeps whatever value it had.
                    isActiveAttr = new XAttribute("IsActive", true);
                    element.Add(isActiveAttr);
                    hasUpgraded = true;
                }
            }

            return hasUpgraded;
        }
    }
}
