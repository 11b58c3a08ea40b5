/*
 * Deletes each GINavigationParameter whose FieldName is OpportunityID from navigation screens
 * linking to CR304500. Element and attribute names are matched exactly by case, and the result is
 * true when at least one parameter was removed.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Linq;
	using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public class GI_v29 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "GIDesign";
		public int MaxVersionToUpgradeFrom => 20260515;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyChanged = false;

			IEnumerable<XElement> screens = entity.Data.Descendants()
				.Where(x => x.Name == "GINavigationScreen" && x.Attribute("Link")?.Value == "CR304500");

			foreach (XElement screen in screens)
			{
				// ToArray copies the matches before Remove runs, so removal does not alter the
				// sequence being walked.
				foreach (XElement param in screen.Descendants()
					.Where(x => x.Name == "GINavigationParameter" && x.Attribute("FieldName")?.Value == "OpportunityID").ToArray())
				{
					param.Remove();
					anyChanged = true;
				}
			}

			return anyChanged;
		}
	}
}
