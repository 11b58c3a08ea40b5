namespace JALMEFEN.DbServices.Points
{
	/// <summary>
	/// Kinds of points a factory builds.
	/// </summary>
	public enum PointType
	{
		MsSql,
		MySql,
		File,
		PgSql,
	}
}
