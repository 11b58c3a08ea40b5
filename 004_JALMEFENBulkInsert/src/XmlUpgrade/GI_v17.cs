/*
 * Renames the namespace prefix in GITable Name attributes, replacing either of two older prefixes
 * with one current prefix, and reports whether any table name changed.
 */
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;

using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class GI_v17 : XmlEntityUpgrader
	{
		public int MaxVersionToUpgradeFrom { get { return 20200820; } }
		public string EntityNameToUpgrade => "GIDesign";
		public int OrderNumber => 101;
		
		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool hasUpgraded = false;

			if (entity == null)
			{
				return hasUpgraded;
			}

			foreach(var table in entity.Data.Descendants().Where(a => a.HasNameIgnoreCase("GITable")))
			{
				var nameAttr = table.AttributeIgnoreCase("Name");
				
				if(nameAttr?.Value != null)
				{
					// Only one branch runs per table, so a name that holds both old prefixes has
					// only the first one replaced; matching and replacement are case-sensitive.
					if(nameAttr.Value.Contains("JAMS.AM"))
					{
						nameAttr.Value = nameAttr.Value.Replace("JAMS.AM", "PX.Objects.AM");
						hasUpgraded = true;
					}
					else if(nameAttr.Value.Contains("JAMS.MRP"))
					{
						nameAttr.Value = nameAttr.Value.Replace("JAMS.MRP", "PX.Objects.AM");
						hasUpgraded = true;
					}
				}
			}

			return hasUpgraded;
		}
	}
}
