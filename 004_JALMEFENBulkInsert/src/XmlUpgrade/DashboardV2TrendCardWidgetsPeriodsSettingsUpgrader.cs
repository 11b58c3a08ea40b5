/*
 * Runs the shared trend card period settings upgrade on DashboardV2 entities, matching WidgetV2
 * elements instead of Widget, through explicit interface members.
 */
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public sealed class DashboardV2TrendCardWidgetsPeriodsSettingsUpgrader : XmlEntityUpgrader
	{
		int XmlEntityUpgrader.MaxVersionToUpgradeFrom => 20260206;

		string XmlEntityUpgrader.EntityNameToUpgrade => "DashboardV2";

		int XmlEntityUpgrader.OrderNumber => 100;

		bool XmlEntityUpgrader.Upgrade(XmlEntityBeingUpgraded entity)
		{
			return DashboardTrendCardWidgetsPeriodsSettingsUpgrader.UpgradeWidgetSettings(entity, "WidgetV2");
		}
	}
}
