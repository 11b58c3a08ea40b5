/*
 * Gives every GIResult element a RowID attribute holding its own freshly generated GUID, and
 * returns true whenever at least one GIResult exists.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Linq;
	using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public class GI_v7 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "GIDesign";
		public int MaxVersionToUpgradeFrom => 20170805;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyChanged = false;

			IEnumerable<XElement> results = entity.Data.Descendants().Where(x => x.Name == "GIResult");

			foreach (XElement result in results)
			{
				// A GIResult that already has RowID makes Add throw, since XElement rejects a
				// duplicate attribute name.
				XAttribute rowId = new XAttribute("RowID", System.Guid.NewGuid());
				result.Add(rowId);
				anyChanged = true;
			}

			return anyChanged;
		}
	}
}
