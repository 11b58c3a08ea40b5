/*
 * Adds a FilterOrder attribute to FilterHeader elements that have a FilterID, taking the order
 * value from the installer's filter-ID restore routine. Headers that already have FilterOrder, or
 * whose ID cannot be mapped, are left as they are.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using JALMEFEN.Api;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public class GI_v19 : XmlEntityUpgrader
    {
        public string EntityNameToUpgrade => "GIDesign";
        public int MaxVersionToUpgradeFrom => 20201014;
        public int OrderNumber => 102;

        public bool Upgrade(XmlEntityBeingUpgraded entity)
        {
            bool hasUpgraded = false;

            // Comparing Name.ToString() means an element in an XML namespace never matches,
            // because its name string includes the namespace.
            foreach (XElement element in entity.Data.Descendants().Where(x => x.Name.ToString().Equals("FilterHeader", StringComparison.OrdinalIgnoreCase)
                                                                        && x.Attribute("FilterID") != null))
            {
                hasUpgraded |= AddFilterOrderAttribute(element);
            }

            return hasUpgraded;
        }
        
        private static bool AddFilterOrderAttribute(XElement e)
        {
            if(e.Attribute("FilterOrder") != null)
            {
                return false;
            }

            Guid filterId;
            long newFilterOrder;

            // Both steps must succeed: a FilterID that is not a GUID, or one that
            // RestoreOldFilterId does not recognise, gives false and adds no attribute.
            if (Guid.TryParse(e.Attribute("FilterID").Value, out filterId) &&
                Installer.SysUpdates.Filters.RestoreOldFilterId(filterId, out newFilterOrder))
            {
                e.SetAttributeValue("FilterOrder", newFilterOrder);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
