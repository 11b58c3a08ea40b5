/*
 * Gives each PivotField that lacks a NoteID attribute its own new GUID as NoteID. The NoteID check
 * is case-sensitive, while PivotField elements are found in any case.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System.Xml.Linq;
	using global::JALMEFEN.BulkInsert.XmlUpgrade.Utils;
	using global::JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public class PivotTable_v5 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "PivotTable";
		public int MaxVersionToUpgradeFrom => 20210225;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyChanged = false;

			var fieldNodes = XmlHelper.DescendantsIgnoreCase(entity.Data, "PivotField");
			foreach (var field in fieldNodes)
			{
				if (field.Attribute("NoteID") == null)
				{
					field.Add(new XAttribute("NoteID", System.Guid.NewGuid()));
					anyChanged = true;
				}
			}

			return anyChanged;
		}
	}
}
