/*
 * Reuses the UploadFile short-name upgrade, registered under the SYMapping entity.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class SYMapping_UploadFile_ShortName : UploadFile_ShortName
	{
		public override string EntityNameToUpgrade => "SYMapping";
	}
}
