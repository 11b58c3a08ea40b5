/*
 * Rewrites the namespace part of table full names in a report's XML, so names under JAMS.AM or
 * JAMS.MRP point to PX.Objects.AM, and returns whether any name changed.
 */
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.UserReports
{
	public class MFGReportNamespaceUpgrade : UserReportUpgrader
	{
		public int MaxVersionToUpgradeFrom
		{
			get => 20200826;
		}

		public int OrderNumber
		{
			get => 2;
		}

		public bool Upgrade(XElement entity)
		{
			bool entityUpdated = false;

			// Only elements nested under a Tables element are checked, and an element with a
			// missing or blank FullName child is skipped.
			foreach (var element in entity.Descendants().Where(a => a.Name == "Tables").Descendants())
			{
				var fullName = element.Element("FullName");

				if (string.IsNullOrWhiteSpace(fullName?.Value)) { continue; }

				if (fullName.Value.Contains("JAMS.AM"))
				{
					// Replace changes every occurrence in the name, e.g. JAMS.AM.ProdItem becomes
					// PX.Objects.AM.ProdItem.
					fullName.Value = fullName.Value.Replace("JAMS.AM", "PX.Objects.AM");
					entityUpdated = true;
				}
				else if (fullName.Value.Contains("JAMS.MRP"))
				{
					fullName.Value = fullName.Value.Replace("JAMS.MRP", "PX.Objects.AM");
					entityUpdated = true;
				}
			}

			return entityUpdated;
		}
	}
}
