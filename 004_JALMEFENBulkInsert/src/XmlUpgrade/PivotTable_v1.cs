/*
 * Applies SiteMapBase_v1 to the PivotTable entity, keeping the base class's TableName.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class PivotTable_v1 : SiteMapBase_v1
	{
		public override string EntityNameToUpgrade => "PivotTable";
		public override int MaxVersionToUpgradeFrom => 20190630;
		public override int OrderNumber => 100;
	}
}
