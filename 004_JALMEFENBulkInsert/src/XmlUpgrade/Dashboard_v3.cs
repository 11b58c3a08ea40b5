using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using JALMEFEN.BulkInsert.Installer.SysUpdates;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class Dashboard_v3 : XmlEntityUpgrader
	{
		private const string SettingsAttrName = "Settings";
		private const string ColumnElemName = "column";

		public string EntityNameToUpgrade => "Dashboard";
		public int MaxVersionToUpgradeFrom => 20200713;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool isChanged = false;

			// Replaces filter ids in widget settings, whether stored as an attribute or as a
			// "Settings" column, which is rewritten as CDATA. It returns true when settings
			// were rewritten.
			foreach (XElement elem in entity.Data.Descendants().Where(x => XmlHelper.HasNameIgnoreCase(x, "Widget")))
			{
				if (elem.AttributeIgnoreCase(SettingsAttrName) != null)
				{
					string settings = Filters.ReplaceFilterId(XmlHelper.GetAttributeValueIgnoreCase(elem, SettingsAttrName));

					XmlHelper.SetAttributeValueIgnoreCase(elem, SettingsAttrName, settings);
					isChanged = true;
				}
				else
				{
					// try get Settings as element instead of attribute
					string name = XmlHelper.ElementIgnoreCase(elem, ColumnElemName)?.AttributeIgnoreCase("name")?.Value;

					if (name == SettingsAttrName)
					{
						string settings = Filters.ReplaceFilterId(XmlHelper.ElementIgnoreCase(elem, ColumnElemName).Value);

						if(settings != null)
						{
							XmlHelper.ElementIgnoreCase(elem, ColumnElemName).ReplaceNodes(new XCData(settings));
							isChanged = true;
						}
					}
				}
			}

			return isChanged;
		}
	}
}
