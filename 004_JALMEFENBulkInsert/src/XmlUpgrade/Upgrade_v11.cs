using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public class GI_v11 : XmlEntityUpgrader
    {
        public string EntityNameToUpgrade
        {
            get
            {
                return "GIDesign";
            }
        }

        public int MaxVersionToUpgradeFrom
        {
            get
            {
                return 20181219;
            }
        }

        public int OrderNumber
        {
            get
            {
                return 100;
            }
        }

        public bool Upgrade(XmlEntityBeingUpgraded entity)
        {
            bool changed = false;
            string navigationVal;

            foreach (XElement e in entity.Data.Descendants().Where(x => x.HasNameIgnoreCase("GIResult")))
            {
                // NavigateTo holds a screen ID; results without it get no NavigationNbr.
                string ScreenId = e.GetAttributeValueIgnoreCase("NavigateTo");
                if (ScreenId != null)
                {
                    //try find giNavigationScreenID per NavigateTo ScreenID
                    var ScreenIdLineNbr = from r in entity.Data.Descendants()
                                          where r.HasNameIgnoreCase("GINavigationScreen")
                                          where (string.Equals(r.GetAttributeValueIgnoreCase("ScreenID"), ScreenId))
                                          select r.GetAttributeValueIgnoreCase("LineNbr");

                    // Min compares LineNbr values as strings, so "10" comes before "2". With no
                    // matching screen it yields null, and nothing is added.
                    navigationVal = ScreenIdLineNbr.Min();
                    if (navigationVal != null)
                    {
                        var navigationNbr = new XAttribute("NavigationNbr", navigationVal);
                        // The element must not already have a NavigationNbr, since XElement.Add
                        // throws on a duplicate attribute.
                        e.Add(navigationNbr);
                        changed = true;
                    }

                }

            }

            return changed;
        }
    }

    public class GI_v12 : XmlEntityUpgrader
    {
        public string EntityNameToUpgrade
        {
            get
            {
                return "GIDesign";
            }
        }

        public int MaxVersionToUpgradeFrom
        {
            get
            {
                return 20190410;
            }
        }

        public int OrderNumber
        {
            get
            {
                return 100;
            }
        }

        public bool Upgrade(XmlEntityBeingUpgraded entity)
        {
            bool changed = false;
            
            // Renumbering happens only when some WindowMode "I" screen is not already on line "1";
            // otherwise the data is left as it is and false is returned.
            if (
                entity.Data.Descendants()
                    .Any(x => x.HasNameIgnoreCase("GINavigationScreen") 
                        && x.GetAttributeValueIgnoreCase("WindowMode") == "I" &&
                        x.GetAttributeValueIgnoreCase("LineNbr") != "1")
                )
            {
                foreach (XElement e in entity.Data.Descendants().Where(
                    x => x.HasNameIgnoreCase("GINavigationScreen")
                         && x.GetAttributeValueIgnoreCase("WindowMode") == "I"
                    )
                )
                {
                    e.SetAttributeValueIgnoreCase("LineNbr", 1);
                    changed = true;
                    
                }

                int i = 2;
                foreach (XElement e in entity.Data.Descendants().Where(
                    x => x.HasNameIgnoreCase("GINavigationScreen") && x.GetAttributeValueIgnoreCase("WindowMode") != "I"
                    )
                )
                {
                    e.SetAttributeValueIgnoreCase("LineNbr", i);
                    changed = true;
                    i++;

                }

            }

            return changed;
        }
    }

}
