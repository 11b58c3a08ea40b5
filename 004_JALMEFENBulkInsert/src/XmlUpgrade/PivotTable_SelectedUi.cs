/*
 * Applies SiteMapBase_SelectedUi to the PivotTable entity with order number 100.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public sealed class PivotTable_SelectedUi : SiteMapBase_SelectedUi
	{
		public override string EntityNameToUpgrade => "PivotTable";

		public override int OrderNumber => 100;
	}
}
