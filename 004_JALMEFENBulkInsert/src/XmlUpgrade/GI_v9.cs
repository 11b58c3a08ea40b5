/*
 * Adds a FastFilter flag to every GIResult: false when Field ends in Date or DateTime in any
 * letter case, and true otherwise, including when Field is missing or empty.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Linq;
	using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
	using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public class GI_v9 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "GIDesign";
		public int MaxVersionToUpgradeFrom => 20180809;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyChanged = false;

			IEnumerable<XElement> results = entity.Data.Descendants()
				.Where(x => XmlHelper.HasNameIgnoreCase(x, "GIResult"));

			foreach (XElement result in results)
			{
				XAttribute fieldAttr = result.Attribute("Field");
				// Both suffixes are tested because "DocDateTime" does not end in "Date";
				// "APInvoice.DocDate" gives false and "CuryOrigDocAmt" gives true.
				bool fastFilter = fieldAttr == null || string.IsNullOrEmpty(fieldAttr.Value) ||
					(!fieldAttr.Value.EndsWith("Date", StringComparison.OrdinalIgnoreCase) &&
					 !fieldAttr.Value.EndsWith("DateTime", StringComparison.OrdinalIgnoreCase));

				// The bool is written as the text "true" or "false".
				XAttribute fastFilterAttr = new XAttribute("FastFilter", fastFilter);
				result.Add(fastFilterAttr);
				anyChanged = true;
			}

			return anyChanged;
		}
	}
}
