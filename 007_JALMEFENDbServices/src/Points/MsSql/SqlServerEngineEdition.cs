namespace JALMEFEN.DbServices.Points.MsSql
{
	/// <summary>
	/// SERVERPROPERTY('EngineEdition') of a SQL Server.
	/// </summary>
	public enum SqlServerEngineEdition
	{
		Unknown = 0,
		Personal = 1,
		Standard = 2,
		Enterprise = 3,
		Express = 4,
		Azure = 5,
		AzureSynapse = 6,
		ManagedInstance = 8,
		AzureSqlEdge = 9,
	}
}
