/*
 * Copies each GIResult's LineNbr value, found in any attribute-name case, into a new SortOrder
 * attribute, so LineNbr="3" gains SortOrder="3". Rows without LineNbr stay as they are, and only a
 * copied value sets the returned flag.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Linq;
	using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
	using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public class GI_v8 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "GIDesign";
		public int MaxVersionToUpgradeFrom => 20180601;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyChanged = false;

			IEnumerable<XElement> results = entity.Data.Descendants()
				.Where(x => XmlHelper.HasNameIgnoreCase(x, "GIResult"));

			foreach (XElement result in results)
			{
				XAttribute lineNbr = XmlHelper.AttributeIgnoreCase(result, "LineNbr");
				if (lineNbr != null)
				{
					XAttribute sortOrder = new XAttribute("SortOrder", lineNbr.Value);
					result.Add(sortOrder);
					anyChanged = true;
				}
			}

			return anyChanged;
		}
	}
}
