/*
 * Adds Type="0" to every GITable element that has no Type attribute, and leaves tables that
 * already have one unchanged, even when it is empty.
 */
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class GI_v27_GITableType : XmlEntityUpgrader
	{
		/// <summary>
		/// SetAttributeValue writes this value as the text "0".
		/// </summary>
		private const int DefaultTypeValue = 0;

		private const string TypeAttributeName = "Type";

		public int MaxVersionToUpgradeFrom => 20230808;

		public string EntityNameToUpgrade => "GIDesign";

		public int OrderNumber => 110;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			if (entity == null)
			{
				return false;
			}

			bool hasUpgraded = false;

			// The element name must match exactly, and a null entity has already returned false
			// before this search.
			foreach (XElement table in entity.Data.Descendants().Where(a => a.Name == "GITable"))
			{
				if (table.Attribute(TypeAttributeName)?.Value == null)
				{
					table.SetAttributeValue(TypeAttributeName, DefaultTypeValue);
					hasUpgraded = true;
				}
			}

			return hasUpgraded;
		}
	}
}
