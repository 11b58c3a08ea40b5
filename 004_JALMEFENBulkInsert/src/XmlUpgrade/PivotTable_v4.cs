/*
 * Applies FilterIdBase_v1 to the PivotTable entity; all other settings come from that base.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class PivotTable_v4 : FilterIdBase_v1
	{
		public override string EntityNameToUpgrade => "PivotTable";
	}
}
