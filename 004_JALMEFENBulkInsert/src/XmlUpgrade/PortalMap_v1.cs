/*
 * Applies SiteMapBase_v1 to the PortalMap entity and also sets its TableName to PortalMap.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public sealed class PortalMap_v1 : SiteMapBase_v1
	{
		public override string EntityNameToUpgrade => "PortalMap";
		public override int MaxVersionToUpgradeFrom => 20190630;
		public override int OrderNumber => 100;
		protected override string TableName => "PortalMap";
	}
}
