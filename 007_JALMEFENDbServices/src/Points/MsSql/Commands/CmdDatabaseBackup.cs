/*
 * Builds one BACKUP DATABASE statement for SQL Server. The database name is quoted as an
 * identifier through quoteColumn, and the target path is quoted as a string literal through
 * quoteLiteral. WITH INIT overwrites existing backup sets in the target file instead of appending
 * to them.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Native;

using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	public class CmdDatabaseBackup : CommandDbSpecific<MsSqlScripter>
	{
		public readonly string BackupFile;
		public readonly string DatabaseName;

		public CmdDatabaseBackup(string backupFile, string databaseName)
		{
			BackupFile = backupFile;
			DatabaseName = databaseName;
		}

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			var dbname = sql.quoteColumn(DatabaseName);
			yield return string.Format("BACKUP DATABASE {0} TO DISK = {1} WITH INIT", dbname, sql.quoteLiteral(BackupFile));
		}

		public override CommandType CommandType { get { return CommandType.ServerVariables | CommandType.Special; } }
		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }

		public override string ToString()
		{
			return string.Format("Backup database {0} from {1}", DatabaseName, BackupFile);
		}
	}
}
