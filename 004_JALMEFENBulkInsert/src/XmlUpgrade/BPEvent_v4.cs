/*
 * Registered for BPEvent, but it edits BPEventTriggerCondition elements. It adds
 * IsFromSchema="true" wherever that attribute is missing, matched ignoring case.
 */
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class BPEvent_v4 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "BPEvent";

		public int MaxVersionToUpgradeFrom => 20230530;
		public int OrderNumber => 3;

		private const string RealEntityNameToUpgrade ="BPEventTriggerCondition";

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool isChanged = false;

			// The string converts to an XName with no namespace, and the match is case-sensitive.
			// Elements with another case or in a namespace are not found, unlike the attribute
			// lookup below.
			var bpEventElements = entity.Data.Descendants(RealEntityNameToUpgrade);

			foreach (XElement bpEventElement in bpEventElements)
			{
				XAttribute isFromSchemaAttribute = bpEventElement.AttributeIgnoreCase("IsFromSchema");

				if (isFromSchemaAttribute == null)
				{
					bpEventElement.Add(new XAttribute("IsFromSchema", true));

					isChanged = true;
				}
			}

			return isChanged;
		}
	}
}
