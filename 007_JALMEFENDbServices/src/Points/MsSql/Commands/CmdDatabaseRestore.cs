/*
 * Restores a SQL Server database from a backup file, emitting up to three statements in order. An
 * existing database is first put into single-user mode. The RESTORE follows, and multi-user mode
 * is always set at the end.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Native;

using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	public class CmdDatabaseRestore : CommandDbSpecific<MsSqlScripter>
	{
		public string BackupFile;
		public string DatabaseName;
		public string LogicalFileName;
		public string NewPath;
		public bool IsNewDb = true;

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			// IsNewDb defaults to true, which skips the single-user step.
			if (!IsNewDb)
			{
				yield return sql.getSetSingleUserClause(DatabaseName);
			}

			var dbname = sql.quoteColumn(DatabaseName);
			// Example: LogicalFileName "Shop", NewPath "D:\data" and DatabaseName "Shop2" give
			// MOVE 'Shop' TO 'D:\data\Shop2.mdf', MOVE 'Shop_log' TO 'D:\data\Shop2_log.ldf'. The
			// log's logical name is taken to be LogicalFileName plus "_log".
			if (LogicalFileName != null && NewPath != null)
			{
				yield return string.Format("RESTORE DATABASE {0} FROM DISK = {1} WITH REPLACE, MOVE '{2}' TO '{3}\\{4}.mdf', MOVE '{2}_log' TO '{3}\\{4}_log.ldf'",
										   dbname, sql.quoteLiteral(BackupFile), escapeLiteral(LogicalFileName), escapeLiteral(NewPath), escapeLiteral(DatabaseName));
			}
			else
			{
				yield return string.Format("RESTORE DATABASE {0} FROM DISK = {1} WITH REPLACE", dbname, sql.quoteLiteral(BackupFile));
			}
				
			yield return sql.getSetMultiUserClause(DatabaseName);
		}

		/// <summary>
		/// These values are placed between hand-written quotes, so any single quote inside them is
		/// doubled. Null passes through unchanged.
		/// </summary>
		private static string escapeLiteral(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		public override CommandType CommandType { get { return CommandType.ServerVariables | CommandType.Special; } }
		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }

		public override string ToString()
		{
			return string.Format("Restore database {0} from {1}", DatabaseName, BackupFile);
		}

		public override bool isDatabaseInvariant()
		{
			return true;
		}
	}
}
