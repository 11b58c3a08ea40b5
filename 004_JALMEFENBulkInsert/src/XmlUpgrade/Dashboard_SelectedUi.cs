/*
 * Applies the SiteMapBase_SelectedUi upgrade to Dashboard entities.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public sealed class Dashboard_SelectedUi : SiteMapBase_SelectedUi
	{
		public override string EntityNameToUpgrade => "Dashboard";

		public override int OrderNumber => 100;
	}
}
