namespace JALMEFEN.DbServices.Points.MySql
{
	/// <summary>
	/// Switches of the MySQL dialect.
	/// </summary>
	public static class MySqlMarkers
	{
		/// <summary>
		/// Stores GUIDs as BINARY(16) instead of CHAR(36).
		/// </summary>
		public static bool UseBinary16ForGuid;
	}
}
