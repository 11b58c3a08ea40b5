/*
 * Emits one ALTER USER statement that changes a SQL Server user's default schema. Both the user
 * name and the schema are quoted as identifiers through quoteColumn. The user is fixed at
 * construction, and newDefaultSchema is assigned afterwards.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Native;

using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	public class CmdMssqlAlterUser : CommandDbSpecific<MsSqlScripter>
	{
		public string newDefaultSchema;

		private readonly string userName;

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			yield return string.Format("ALTER USER {0} WITH DEFAULT_SCHEMA = {1}", sql.quoteColumn(userName), sql.quoteColumn(newDefaultSchema));
		}

		public CmdMssqlAlterUser(string userName)
		{
			this.userName = userName;
		}

		public override CommandType CommandType { get { return CommandType.Users | CommandType.Special; } }
		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }
	}
}
