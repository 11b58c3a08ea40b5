/*
 * Adds ShowMassAction="true" to each child of every BPEvent element that has no such attribute,
 * matched ignoring case. Existing values, whatever they are, are kept.
 */
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class BPEvent_v3 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "BPEvent";

		public int MaxVersionToUpgradeFrom => 20230530;
		public int OrderNumber => 2;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool isChanged = false;

			// `Elements()` takes the children of the BPEvent elements, so the attribute lands on
			// the rows under BPEvent, not on BPEvent itself.
			var bpEventElements = entity.Data.DescendantsIgnoreCase(EntityNameToUpgrade).Elements();

			foreach (XElement bpEventElement in bpEventElements)
			{
				XAttribute showMassActionAttribute = bpEventElement.AttributeIgnoreCase("ShowMassAction");
				
				if (showMassActionAttribute == null)
				{
					bpEventElement.Add(new XAttribute("ShowMassAction", true));

					isChanged = true;
				}
			}

			return isChanged;
		}
	}
}
