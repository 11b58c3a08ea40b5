/*
 * Runs DashboardV2UseCompactNumberFormatUpgrader.DoUpgrade on the settings of every WidgetV2
 * element, found ignoring case, through the UpgradeWidgetsSettings extension. It returns true if
 * any widget changed.
 */
using System.Xml.Linq;
using System.Linq;
using JALMEFEN.BulkInsert.SpecialUpgrade.Dashboards.Upgraders;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class DashboardV2UseCompactNumberFormatXmlUpgrader : XmlEntityUpgrader
	{
		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			var anyWidgetUpgraded = false;
			foreach (var widget in entity.Data.Descendants().Where(x => x.HasNameIgnoreCase("WidgetV2")))
			{
				// The call comes before `||`, so every widget is processed even after one has
				// reported a change.
				anyWidgetUpgraded = widget.UpgradeWidgetsSettings(DashboardV2UseCompactNumberFormatUpgrader.DoUpgrade) || anyWidgetUpgraded;
			}

			return anyWidgetUpgraded;
		}

		public int MaxVersionToUpgradeFrom { get; } = 20260316;

		public string EntityNameToUpgrade { get; } = "DashboardV2";
		public int OrderNumber { get; } = 110;
	}
}
