/*
 * Gives each GINavigationScreen element that has no NoteID a new GUID, and keeps any existing
 * NoteID whatever its value.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.BulkInsert.Installer.SysUpdates;


namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public class GI_v24_NavScreens : XmlEntityUpgrader
    {
        public string EntityNameToUpgrade => "GIDesign";
        public int MaxVersionToUpgradeFrom => 20220426;
        public int OrderNumber => 100;

        public bool Upgrade(XmlEntityBeingUpgraded entity)
        {
            bool hasUpgraded = false;

            foreach (XElement element in entity.Data.Descendants().Where(x => x.HasNameIgnoreCase("GINavigationScreen")))
            {
                var noteId = element.AttributeIgnoreCase("NoteID");
                
                // Only absence is checked, so an empty NoteID stays empty; each new GUID is
                // random, so runs on the same input give different results.
                if (noteId == null)
                {
                    noteId = new XAttribute("NoteID", Guid.NewGuid());
                    element.Add(noteId);
                    hasUpgraded = true;
                }
            }

            return hasUpgraded;
        }
    }
}
