/*
 * Hands the whole report XML to SubstringUpgrader.TryUpdateXml and returns its result as the
 * change flag.
 */
using System.Xml.Linq;
using JALMEFEN.BulkInsert.SpecialUpgrade.Formula;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.UserReports
{
	public class SubstringReportUpgrader:UserReportUpgrader
	{
		public int MaxVersionToUpgradeFrom
		{
			get => 20200425;
		}

		public int OrderNumber
		{
			get => 1;
		}

		public bool Upgrade(XElement entity)
		{
			return SubstringUpgrader.TryUpdateXml(entity);
		}
	}
}
