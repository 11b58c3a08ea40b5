/*
 * Finds ReportParameter elements that have a Name child equal to ExampleField, and returns true
 * when at least one such parameter exists.
 */
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.UserReports
{
	public class So64101xUpgradeExample : UserReportUpgrader
	{
		public int MaxVersionToUpgradeFrom 
		{
			get => 20160713;
		}

		public int OrderNumber
		{
			get => 1;
		}

		public bool Upgrade(XElement entity)
		{
			bool changed = false;

			// The match looks at direct Name children only, so a name nested deeper inside a
			// parameter is not counted.
			var parameters = entity.Descendants()
				.Where(o => o.Name == "ReportParameter" && o.Elements().Any(e => e.Name == "Name" && e.Value == "ExampleField"));
			
			foreach (var parameter in parameters)
			{
				if (parameter.Element("DefaultValue") == null)
				{
					var parameterDefaultValueNode = new XElement("DefaultValue");
				}
				
				changed = true;
			}

			return changed;
		}
	}
}
