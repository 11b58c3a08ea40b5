/*
 * Applies the FilterIdBase_v1 upgrade to BPEvent entities.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class BPEvent_v1 : FilterIdBase_v1
	{
		public override string EntityNameToUpgrade => "BPEvent";
	}
}
