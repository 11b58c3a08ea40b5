/*
 * Fills in a missing or empty Action attribute on every AUSchedule element under the entity data.
 * It takes the value from ActionName, and an existing non-empty Action is left unchanged.
 */
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.XmlUpgrade;

public class BPEvent_v6 : XmlEntityUpgrader
{
	public string EntityNameToUpgrade => "BPEvent";

	public int MaxVersionToUpgradeFrom => 20241224;
	public int OrderNumber => 4;

	public bool Upgrade(XmlEntityBeingUpgraded entity)
	{
		bool isChanged = false;

		foreach (XElement scheduleElement in XmlHelper.DescendantsIgnoreCase(entity.Data, "AUSchedule"))
		{
			XAttribute actionAttr = XmlHelper.AttributeIgnoreCase(scheduleElement, "Action");

			if (actionAttr == null || string.IsNullOrEmpty(actionAttr.Value))
			{
				// The comparison is exact. ActionName="RaiseEvent" gives Action="RaiseEvent",
				// while "raiseevent", any other name or no ActionName at all gives "ProcessAll".
				string actionValue = XmlHelper.GetAttributeValueIgnoreCase(scheduleElement, "ActionName") == "RaiseEvent"
				? "RaiseEvent"
				: "ProcessAll";

				if (actionAttr == null)
				{
					actionAttr = new XAttribute("Action", actionValue);
					scheduleElement.Add(actionAttr);
				}
				else
					actionAttr.Value = actionValue;

				isChanged = true;
			}
		}

		return isChanged;
	}
}
