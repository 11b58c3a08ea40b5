/*
 * Applies SiteMapBase_SelectedUi to the PortalMap entity with TableName PortalMap and order number
 * 101.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public sealed class PortalSiteMap_SelectedUi : SiteMapBase_SelectedUi
	{
		public override string EntityNameToUpgrade => "PortalMap";

		public override int OrderNumber => 101;
		
		protected override string TableName => "PortalMap";
	}
}
