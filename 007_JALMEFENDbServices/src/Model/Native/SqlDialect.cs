namespace JALMEFEN.DbServices.Model.Native
{
	public enum SqlDialect
	{
		MicrosoftSqlServer = 0,
		MySql = 1,
		PgSql = 2,

		/// <summary>
		/// Aliases share values with the names above, so ToString on such a value may print either
		/// name.
		/// </summary>
		T_SQL = MicrosoftSqlServer,
		MsSql = MicrosoftSqlServer,
		MySQL = MySql,
	}
}
