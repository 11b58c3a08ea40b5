/*
 * Gives each PivotField element under a PivotTable inside a SiteMap a new NoteID when it lacks
 * one, and reports whether any IDs were added.
 */
using System.Xml.Linq;
using System;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

using JALMEFEN.BulkInsert.XmlUpgrade.Utils;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public sealed class GI_v21 : XmlEntityUpgrader
    {
        public string EntityNameToUpgrade => "GIDesign";
        public int MaxVersionToUpgradeFrom => 20210225;
        public int OrderNumber => 100;
        public bool Upgrade(XmlEntityBeingUpgraded entity)
        {
            bool hasUpgraded = false;

            foreach (XElement siteMapNode in XmlHelper.DescendantsIgnoreCase(entity.Data, "SiteMap"))
            {
                foreach (XElement pivotTableNode in XmlHelper.DescendantsIgnoreCase(siteMapNode, "PivotTable"))
                {
                    foreach (XElement pivotFieldNode in XmlHelper.DescendantsIgnoreCase(pivotTableNode, "PivotField"))
                    {
                        // If SiteMap or PivotTable elements are nested, the same field can be
                        // reached twice, and this check makes the second visit do nothing. Each
                        // new ID comes from Guid.NewGuid, so two runs on the same input give
                        // different IDs.
                        if (pivotFieldNode.AttributeIgnoreCase("NoteID") == null)
                        {
                            pivotFieldNode.Add(new XAttribute("NoteID", Guid.NewGuid()));
                            hasUpgraded = true;
                        }
                    }
                }
            }
            return hasUpgraded;
        }
    }
}
