/*
 * Applies the SiteMapBase_v1 upgrade to Dashboard entities, with their own version limit and
 * order.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public sealed class Dashboard_v1 : SiteMapBase_v1
	{
		public override string EntityNameToUpgrade => "Dashboard";

		public override int MaxVersionToUpgradeFrom => 20190630;

		public override int OrderNumber => 100;
	}
}
