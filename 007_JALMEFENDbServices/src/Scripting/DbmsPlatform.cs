using System;

namespace JALMEFEN.DbServices.Scripting
{
	/// <summary>
	/// Database platforms as flags; a variant bit (inside ArchMask) is set beside its platform's bit.
	/// </summary>
	[Flags]
	public enum DbmsPlatform
	{
		Unknown = 0,
		MicrosoftSql = 0x1,
		MySql = 0x2,
		PostgreSql = 0x4,
		Oracle = 0x8,
		SqlAzure = 0x100,
		LinqProvider = 0x200,

		MicrosoftSqlAzure = MicrosoftSql | SqlAzure,
		MsSql = MicrosoftSql,
		MySQL = MySql,
		PgSql = PostgreSql,
		PostgreSQL = PostgreSql,
	}
}
