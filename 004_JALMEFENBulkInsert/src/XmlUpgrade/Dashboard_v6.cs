/*
 * Upgrades link widget settings. For each Widget element whose Type is exactly PXLinkWidget, it
 * parses the Settings attribute and passes it to LinkWidgetUpgrader.DoUpgrade. When that reports a
 * change, it writes the result back on one line. Only the attribute form of Settings is read.
 */
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.SpecialUpgrade.Dashboards.Upgraders;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade;

public class Dashboard_v6 : XmlEntityUpgrader
{
	private const string SettingsAttributeName = "Settings";

	public bool Upgrade(XmlEntityBeingUpgraded entity)
	{
		bool isChanged = false;
		foreach (XElement widgetElement in entity.Data.Descendants().Where(
					x => XmlHelper.HasNameIgnoreCase(x, "Widget")
						 && x.GetAttributeValueIgnoreCase("Type") == "PX.Dashboards.Widgets.PXLinkWidget"))
		{
			XAttribute? settingsAttribute = widgetElement.AttributeIgnoreCase(SettingsAttributeName);
			if (settingsAttribute != null)
			{
				// Settings text that is not well-formed XML makes Parse throw, and the exception
				// leaves Upgrade.
				XElement settingsElement = XElement.Parse(settingsAttribute.Value);
				if (LinkWidgetUpgrader.DoUpgrade(settingsElement))
				{
					// DisableFormatting keeps the rewritten XML on one line, with no added
					// indentation.
					settingsAttribute.Value = settingsElement.ToString(SaveOptions.DisableFormatting);
					isChanged = true;
				}
			}
		}

		return isChanged;
	}

	public int MaxVersionToUpgradeFrom { get; } = 20230921;

	public string EntityNameToUpgrade { get; } = "Dashboard";
	public int OrderNumber { get; } = 110;
}
