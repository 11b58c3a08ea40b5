namespace JALMEFEN.DbServices.Model
{
	/// <summary>
	/// Why a database is locked; stored in UPLock.DatabaseID.
	/// </summary>
	public enum PXLockoutReason
	{
		None = 0,
		MaintenanceMode = 1,
	}
}
