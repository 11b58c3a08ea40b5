/*
 * Shared string constants for the pivot table preference migration.
 */
namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI;

internal static class DbConstants
{
	public const string AdminUser = "admin";
	public const string DefaultScreenID = "00000000";
}
