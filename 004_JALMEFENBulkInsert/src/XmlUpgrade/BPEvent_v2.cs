/*
 * Runs AuditFieldsHelper.TryAddFields on every BPEvent element found under the entity data,
 * matched ignoring case. `|=` lets every element be processed, and the result is true if any call
 * returned true.
 */
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class BPEvent_v2 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "BPEvent";

		public int MaxVersionToUpgradeFrom => 20211130;
		public int OrderNumber => 1;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool isChanged = false;

			foreach (var bpEventElement in entity.Data.DescendantsIgnoreCase(EntityNameToUpgrade))
				isChanged |= AuditFieldsHelper.TryAddFields(bpEventElement);

			return isChanged;
		}
	}
}
