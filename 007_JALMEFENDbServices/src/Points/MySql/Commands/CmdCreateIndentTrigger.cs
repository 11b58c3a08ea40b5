/*
 * A MySQL trigger-creation command that keeps a table name, a column name and the DBMS version,
 * and hands all SQL generation to MySqlScripter.Script together with that version.
 */
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Points.MySql.Commands
{
	class CmdCreateIndentTrigger : CommandDbSpecific<MySqlScripter>
	{
		public CmdCreateIndentTrigger(string tableName, string columnName, Version dbmsVersion)
		{
			TableName = tableName;
			ColumnName = columnName;
			_dbmsVersion = dbmsVersion;
		}

		public string TableName { get; }
		public string ColumnName { get; }

		/// <summary>
		/// The version fixed at construction is passed on, so the same command scripts alike on
		/// every call.
		/// </summary>
		protected override IEnumerable<string> getSpecificSql(MySqlScripter sql) => sql.Script(this, _dbmsVersion);

		public override SqlDialect dialect => SqlDialect.MySql;

		public override CommandType CommandType => CommandType.Create | CommandType.Trigger;

		private readonly Version _dbmsVersion;
	}
}
