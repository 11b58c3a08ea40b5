/*
 * Remaps the warning, error and normal colors stored in KPI score and trend card widget settings.
 * Each Widget element's Settings XML is read either from a Settings attribute or from a column
 * child whose name is Settings. TryUpdateColors swaps the matching color values through
 * UpdateUtils.ColorMigrationDictionary. The text is then written back to where it came from, with
 * the column form rewritten as CDATA.
 */
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using System;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class DashboardCardColors : XmlEntityUpgrader
	{
		public int MaxVersionToUpgradeFrom { get; } = 20220214;

		public string EntityNameToUpgrade { get; } = "Dashboard";
		public int OrderNumber { get; } = 200;

		private const string SettingsAttrName = "Settings";
		private const string ColumnElemName = "column";

		/// <summary>
		/// Widget types are compared exactly and with case, so any other type is skipped even when
		/// its settings hold color elements.
		/// </summary>
		private readonly string[] PermittedWidgetTypes =
		[
			"PX.Dashboards.Widgets.KPIScoreWidget",
			"PX.Dashboards.Widgets.PXTrendcardWidget",
		];

		/// <summary>
		/// These names are matched ignoring case against elements at any depth under the settings
		/// root.
		/// </summary>
		private readonly string[] ColorElementNames =
		[
			"NormalColor",
			"WarningColor",
			"ErrorColor"
		];

		private const string TypeAttrName = "Type";

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool isChanged = false;

			foreach (XElement elem in entity.Data.Descendants().Where(
			         x => XmlHelper.HasNameIgnoreCase(x, "Widget")))
			{
				bool isCard = false;
				string settings = XmlHelper.GetAttributeValueIgnoreCase(elem, SettingsAttrName);
				bool settingsIsNotAttribute = false;
				string widgetType = XmlHelper.GetAttributeValueIgnoreCase(elem, TypeAttrName);
				if (settings == null)
				{
					// try get Settings as element instead of attribute
					string name = XmlHelper.ElementIgnoreCase(elem, ColumnElemName)?.AttributeIgnoreCase("name")?.Value;
					// The column is used only when its name attribute is exactly "Settings".
					// Otherwise `settings` stays null and the widget is skipped.
					if (name == SettingsAttrName)
					{
						settingsIsNotAttribute = true;
						settings = XmlHelper.ElementIgnoreCase(elem, ColumnElemName).Value;
					}
				}

				if ((settings != null)
				    && PermittedWidgetTypes.Any(pw => pw == widgetType))
				{
					// Settings text that is not well-formed XML makes Parse throw, and the
					// exception leaves Upgrade.
					var settingsElement = XElement.Parse(settings);
					// The widget counts as changed only if at least one color value was remapped.
					// Otherwise nothing is written back.
					if (isCard = TryUpdateColors(settingsElement))
					{
						if (settingsIsNotAttribute)
						{
							// replace Settings as element
							XmlHelper.ElementIgnoreCase(elem, ColumnElemName)
								.ReplaceNodes(new XCData(settingsElement.ToString()));
						}
						else
						{
							// `ToString()` uses the default formatting, so the rewritten settings
							// are stored indented.
							XmlHelper.SetAttributeValueIgnoreCase(elem, SettingsAttrName, settingsElement.ToString());
						}
					}
				}

				isChanged |= isCard;
			}

			return isChanged;
		}

		private bool TryUpdateColors(XElement settingsElement)
		{
			var colorElements = settingsElement.Descendants()
				.Where(el => ColorElementNames.Any(c => string.Equals(c, el.Name.LocalName, StringComparison.OrdinalIgnoreCase)));

			bool isChanged = false;

			foreach (var colorElement in colorElements)
			{
				// The value is uppercased before lookup, so "abc" is looked up as "ABC". A value
				// with no entry keeps its original text and case.
				string rawColorValue = colorElement.Value.ToUpper();
				if (UpdateUtils.ColorMigrationDictionary.ContainsKey(rawColorValue))
				{
					colorElement.Value = UpdateUtils.ColorMigrationDictionary[rawColorValue];
					isChanged = true;
				}
			}

			return isChanged;
		}
	}
}
