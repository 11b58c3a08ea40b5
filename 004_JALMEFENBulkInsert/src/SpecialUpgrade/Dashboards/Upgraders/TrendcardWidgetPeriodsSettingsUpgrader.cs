/*
 * Replaces the Period element of a TrendcardSettings entity, which holds a period type name, with
 * four numeric elements: BasePeriod, Mode, ComparisonMode and CompareWith, all defaulting to zero.
 * BasePeriod is then set from the old name. Upgrade calls UpgradeEntity and discards its result.
 */
using JALMEFEN.Common;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.Dashboards.Upgraders
{
	/// <summary>
	/// The upgrade step for 2026-02-06 period settings parameters for TrendcardWidget.
	/// </summary>
	[PXInternalUseOnly]
	public sealed class TrendcardWidgetPeriodsSettingsUpgrader : IWidgetSettingsUpgrader, IWidgetV2SettingsUpgrader
	{
		int IUpgrader.UpgradeVersion => 20260206;

		int IUpgrader.OrderNumber => 1;

		public void Upgrade(XElement entity)
			=> UpgradeEntity(entity);

		/// <summary>
		/// Returns true only when a Period element was replaced, and false for any other entity
		/// name or a missing Period.
		/// </summary>
		internal static bool UpgradeEntity(XElement entity)
		{
			if (entity.Name.LocalName != "TrendcardSettings") return false;
			var oldPeriod = entity.Element("Period");
			if (oldPeriod == null) return false;

			string period = oldPeriod.Value;

			var basePeriod = new XElement("BasePeriod", 0);
			var mode = new XElement("Mode", 0);
			var comparisonMode = new XElement("ComparisonMode", 0);
			var compareWith = new XElement("CompareWith", 0);

			// The old element is removed first and the new ones are appended, so they end up last
			// among the entity's children.
			oldPeriod.Remove();

			entity.Add(basePeriod);
			entity.Add(mode);
			entity.Add(comparisonMode);
			entity.Add(compareWith);

			// For example, TrendPeriodLastMonth gives BasePeriod 2, while Yesterday and unknown
			// names both leave it at 0.
			switch (period)
			{
				case "JALMEFEN.Dashboards.Widgets.TrendPeriodYesterday":
					basePeriod.SetValue(0);
					break;
				case "JALMEFEN.Dashboards.Widgets.TrendPeriodLastWeek":
					basePeriod.SetValue(1);
					break;
				case "JALMEFEN.Dashboards.Widgets.TrendPeriodLastMonth":
					basePeriod.SetValue(2);
					break;
				case "JALMEFEN.Dashboards.Widgets.TrendPeriodLastQuarter":
					basePeriod.SetValue(3);
					break;
				case "JALMEFEN.Dashboards.Widgets.TrendPeriodLastYear":
					basePeriod.SetValue(4);
					break;
				default: break;
			}

			return true;
		}
	}
}
