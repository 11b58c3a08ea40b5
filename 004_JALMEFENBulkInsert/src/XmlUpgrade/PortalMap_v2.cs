/*
 * Runs the MUIBase_v1 audit-field upgrade on PortalMap data.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class PortalMap_v2 : MUIBase_v1
	{
		public override string EntityNameToUpgrade => "PortalMap";
		public override int MaxVersionToUpgradeFrom => 20190730;
		public override int OrderNumber => 100;
	}
}
