/*
 * Fills in ODataFunctionName on row elements that are exposed via OData and have at least one
 * active GIFilter. The name is built from the row's Name attribute by the installer's GIDesign
 * helper.
 */
using System.Linq;
using System.Xml.Linq;

using JALMEFEN.BulkInsert.Installer.SysUpdates;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;


namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public class GI_v26 : XmlEntityUpgrader
    {
        private const string ODataFunctionName = "ODataFunctionName";

        public string EntityNameToUpgrade => "GIDesign";

        public int MaxVersionToUpgradeFrom => 20230524;

        public int OrderNumber => 100;

        public bool Upgrade(XmlEntityBeingUpgraded entity)
        {
            var hasUpgraded = false;
            foreach (var element in entity.Data.Descendants().Where(x => x.HasNameIgnoreCase("row")))
            {
                var exposedAttr = element.AttributeIgnoreCase("ExposeViaOData");
                var functionNameAttr = element.AttributeIgnoreCase(ODataFunctionName);
                // A row that already has a function name is never overwritten, so running this
                // again changes nothing.
                if (functionNameAttr?.Value != null)
                {
                    continue;
                }

                // Only the exact text "1" counts as exposed; a missing attribute gives null and
                // the row is skipped.
                if (exposedAttr?.Value != "1")
                {
                    continue;
                }

                // check for active filter
                var hasActiveFilter = element.Descendants()
                        .Where(x => x.HasNameIgnoreCase("GIFilter"))
                        .Any(f => f.GetAttributeValueIgnoreCase("IsActive") == "1");
                // The filter scan runs after the cheaper attribute checks and searches all
                // descendants of the row, comparing IsActive to "1" exactly.
                if (!hasActiveFilter)
                {
                    continue;
                }

                var screenIdAttr = element.AttributeIgnoreCase("Name");

                element.SetAttributeValue(ODataFunctionName, Installer.SysUpdates.GIDesign.GetODataFunctionImportName(screenIdAttr.Value));

                hasUpgraded = true;
            }

            return hasUpgraded;
        }
    }
}
