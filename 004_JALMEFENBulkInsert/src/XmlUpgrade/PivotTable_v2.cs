/*
 * Runs the MUIBase_v1 audit-field upgrade on PivotTable data with version bound 20190730.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class PivotTable_v2 : MUIBase_v1
	{
		public override string EntityNameToUpgrade => "PivotTable";
		public override int MaxVersionToUpgradeFrom => 20190730;
		public override int OrderNumber => 100;
	}
}
