/*
 * Byte-backed choice of database write: none, insert or update.
 */
namespace JALMEFEN.Olap.PivotTablesMigrationToNewUI
{
	[JALMEFEN.Common.PXInternalUseOnly]
	public enum PivotGridViewDbOperation : byte
	{
		None = 0,
		Insert = 1,
		Update = 2
	}
}
