/*
 * Adds CalculationType="1" to each PivotField whose ShowPercent attribute, found in any case,
 * parses as a positive integer under the invariant culture.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System.Globalization;
	using System.Xml.Linq;

	using global::JALMEFEN.BulkInsert.XmlUpgrade.Utils;
	using global::JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public class PivotTable_v3 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "PivotTable";
		public int MaxVersionToUpgradeFrom => 20191025;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyChanged = false;

			var fieldNodes = XmlHelper.DescendantsIgnoreCase(entity.Data, "PivotField");
			foreach (var field in fieldNodes)
			{
				XAttribute value = XmlHelper.AttributeIgnoreCase(field, "ShowPercent");
				// "2" qualifies, while "0", "-1", "abc", an empty value or a missing attribute are
				// skipped; ShowPercent itself is kept.
				if (!string.IsNullOrEmpty(value?.Value) && int.TryParse(value.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var showPercentValue) && showPercentValue > 0)
				{
					anyChanged = true;

					field.Add(new XAttribute("CalculationType", 1));
				}
			}

			return anyChanged;
		}
	}
}
