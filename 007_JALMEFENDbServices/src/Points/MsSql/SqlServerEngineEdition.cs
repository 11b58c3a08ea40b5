namespace JALMEFEN.DbServices.Points.MsSql
{
	/// <summary>
	/// SERVERPROPERTY('EngineEdition') of a SQL Server.
	/// </summary>
	public enum SqlServerEngineEdition
	{
		Unknown = 0,
		Standard = 2,
		Enterprise = 3,
		Azure = 5,
		ManagedInstance = 8,
		AzureSqlEdge = 9,
	}
}
