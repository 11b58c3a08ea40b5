/*
 * Upgrades the period settings of trend card widgets. It runs through explicit interface members,
 * and its static helper is shared with the DashboardV2 upgrader through the widget element name.
 * Widgets are picked by element name, ignoring case, and by an exact Type match. Their Settings
 * XML is parsed from an attribute or from a Settings column, passed to
 * TrendcardWidgetPeriodsSettingsUpgrader.UpgradeEntity, and written back on one line when that
 * returns true.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.SpecialUpgrade.Dashboards.Upgraders;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade;

public sealed class DashboardTrendCardWidgetsPeriodsSettingsUpgrader : XmlEntityUpgrader
{
	private const string TrendCardWidgetType = "PX.Dashboards.Widgets.PXTrendcardWidget";
	private const string SettingsAttributeName = "Settings";
	private const string ColumnElementName = "column";
	int XmlEntityUpgrader.MaxVersionToUpgradeFrom => 20260206;
	string XmlEntityUpgrader.EntityNameToUpgrade => "Dashboard";
	int XmlEntityUpgrader.OrderNumber => 100;

	bool XmlEntityUpgrader.Upgrade(XmlEntityBeingUpgraded entity)
	{
		return UpgradeWidgetSettings(entity, "Widget");
	}

	/// <summary>
	/// Returns true if any widget's settings changed. `widgetTableName` is "Widget" here and
	/// "WidgetV2" for the DashboardV2 upgrader.
	/// </summary>
	internal static bool UpgradeWidgetSettings(XmlEntityBeingUpgraded entity, string widgetTableName)
	{
		bool isChanged = false;
		foreach (XElement trendCardElement in entity.Data.Descendants().Where(x =>
			         string.Equals(x.Name.LocalName, widgetTableName, StringComparison.OrdinalIgnoreCase) &&
			         x.GetAttributeValueIgnoreCase("Type") == TrendCardWidgetType))
		{
			// Setting defined as attribute.
			XAttribute? settingsAttribute = trendCardElement.AttributeIgnoreCase(SettingsAttributeName);
			if (settingsAttribute != null)
			{
				XElement settingsElement = XElement.Parse(settingsAttribute.Value);
				if (TrendcardWidgetPeriodsSettingsUpgrader.UpgradeEntity(settingsElement))
				{
					settingsAttribute.Value = settingsElement.ToString(SaveOptions.DisableFormatting);
					isChanged = true;
				}

				// A widget with a Settings attribute never has its column examined, even when the
				// attribute's upgrade made no change.
				continue;
			}

			// Setting defined as sub-element.
			XName nameNsAttribute = XName.Get("name", trendCardElement.Name.NamespaceName);
			XElement? settingsColumn = trendCardElement.Descendants().FirstOrDefault(x =>
				x.HasNameIgnoreCase(ColumnElementName) &&
				x.AttributeIgnoreCase(nameNsAttribute.LocalName)?.Value == SettingsAttributeName);
			// This skips widgets that have no Settings column among their descendants.
			if (settingsColumn?.Value != null)
			{
				XElement settingsElement = XElement.Parse(settingsColumn.Value);
				if (TrendcardWidgetPeriodsSettingsUpgrader.UpgradeEntity(settingsElement))
				{
					// Setting Value stores the XML as an escaped text node, not as CDATA.
					settingsColumn.Value = settingsElement.ToString(SaveOptions.DisableFormatting);
					isChanged = true;
				}
			}
		}

		return isChanged;
	}
}
