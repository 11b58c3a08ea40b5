/*
 * Holds composite format strings for data-comparison messages, each filling one {0} placeholder.
 */
namespace JALMEFEN.BulkInsert.DataCompare
{
	internal class MsgNotLocalizable
	{
		public const string TableNotFound = "Table {0} was not found in second database";

		public const string TablesDontHaveMatchingHeaders = "Tables don't have matching headers, difference is: {0}";
	}
}
