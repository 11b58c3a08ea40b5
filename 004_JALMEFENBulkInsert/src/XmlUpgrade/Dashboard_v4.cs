/*
 * Turns scorecard and gauge widgets into KPI score widgets. For each Widget element it parses the
 * Settings XML from the attribute or from the first Settings column. UpdateSettingsToKPIScore
 * renames the root and adds a visualization type. After a conversion the settings are written back
 * and the widget's Type is set to KPIScoreWidget. The widget's current Type is never checked, so
 * the choice rests only on the settings root name.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class Dashboard_v4 : XmlEntityUpgrader
	{
		private const string SettingsAttrName = "Settings";
		private const string ColumnElemName = "column";
		private const string VisualizationTypeAttribute = "VisualizationType";

		public int MaxVersionToUpgradeFrom { get; } = 20201214;

		public string EntityNameToUpgrade { get; } = "Dashboard";
		public int OrderNumber { get; } = 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool isChanged = false;
			foreach (XElement widgetElement in entity.Data.Descendants().Where(
						x => string.Equals(x.Name.LocalName, "Widget", StringComparison.OrdinalIgnoreCase)))
			{
				bool isChangedWidgetElement = false;
				string settings = XmlHelper.GetAttributeValueIgnoreCase(widgetElement, SettingsAttrName);
				if (settings != null)
				{
					var settingsElement = XElement.Parse(settings);
					// The assignment records whether this widget was converted. Nothing is written
					// back for settings with any other root.
					if (isChangedWidgetElement = UpdateSettingsToKPIScore(settingsElement))
					{
						XmlHelper.SetAttributeValueIgnoreCase(widgetElement, SettingsAttrName, settingsElement.ToString());
					}
				}
				else
				{
					// try get Settings as element instead of attribute
					XName nameNsAttribute = XName.Get("name", widgetElement.Name.NamespaceName);
					// Only the LocalName of the name attribute is compared, so the column is found
					// by a plain "name" attribute equal to "Settings".
					XElement settingsColumn = widgetElement.Descendants().FirstOrDefault(x =>
						string.Equals(x.Name.LocalName, ColumnElemName, StringComparison.OrdinalIgnoreCase)
						&& x.AttributeIgnoreCase(nameNsAttribute.LocalName)?.Value == SettingsAttrName);

					// A widget with neither a Settings attribute nor such a column is skipped
					// entirely and adds nothing to the result.
					if (settingsColumn?.Value == null)
						continue;

					var settingsElement = XElement.Parse(settingsColumn.Value);
					if(isChangedWidgetElement = UpdateSettingsToKPIScore(settingsElement))
					{
						// The converted settings replace the column's content as a CDATA section.
						settingsColumn.ReplaceNodes(new XCData(settingsElement.ToString()));
					}
				}

				if (isChangedWidgetElement)
				{
					XName typeNsAttribute = XName.Get("Type", widgetElement.Name.NamespaceName);
					// This runs for both storage forms, so a converted widget always ends with
					// Type "PX.Dashboards.Widgets.KPIScoreWidget".
					XmlHelper.SetAttributeValueIgnoreCase(widgetElement, typeNsAttribute.LocalName, "PX.Dashboards.Widgets.KPIScoreWidget");
				}

				isChanged |= isChangedWidgetElement;
			}

			return isChanged;
		}

		/// <summary>
		/// Returns false without changes unless the root is ScorecardSettings or GaugeSettings,
		/// ignoring case. For example, &lt;GaugeSettings&gt; becomes &lt;KPIScoreSettings&gt; with
		/// a VisualizationType of "gauge", and &lt;ScorecardSettings&gt; gets "card".
		/// </summary>
		private bool UpdateSettingsToKPIScore(XElement settingsElement)
		{
			const string scorecardSettings = "ScorecardSettings";
			const string gaugeSettings = "GaugeSettings";

			bool isGauge = string.Equals(settingsElement.Name.LocalName, gaugeSettings, StringComparison.OrdinalIgnoreCase);

			if (!string.Equals(settingsElement.Name.LocalName, scorecardSettings, StringComparison.OrdinalIgnoreCase)
				&& !isGauge)
				return false;

			// The rename keeps the root's namespace and leaves its children and attributes as they
			// were.
			settingsElement.Name = XName.Get("KPIScoreSettings", settingsElement.Name.NamespaceName);

			AddVisualizationType(settingsElement, isGauge ? "gauge" : "card");
			return true;
		}

		private void AddVisualizationType(XElement settings, string visualizationType)
		{
			// do not change existing value
			var visualizationTypeElement = settings.Elements().FirstOrDefault(x => XmlHelper.HasNameIgnoreCase(x, VisualizationTypeAttribute));
			// When there is no element, `?.` yields null and the comparison is false, so both a
			// missing and an empty value lead to a new element.
			if (visualizationTypeElement?.Value.Length > 0)
				return;

			// The new element takes the root's namespace, so it sits alongside the settings' other
			// children.
			visualizationTypeElement = new XElement(
				XName.Get(VisualizationTypeAttribute, settings.Name.NamespaceName),
				visualizationType);

			settings.Add(visualizationTypeElement);
		}
	}
}
