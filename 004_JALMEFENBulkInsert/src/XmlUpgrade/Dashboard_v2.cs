/*
 * Applies the MUIBase_v1 upgrade to Dashboard entities, with their own version limit and order.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class Dashboard_v2 : MUIBase_v1
	{
		public override string EntityNameToUpgrade => "Dashboard";

		public override int MaxVersionToUpgradeFrom => 20190730;

		public override int OrderNumber => 100;
	}
}
