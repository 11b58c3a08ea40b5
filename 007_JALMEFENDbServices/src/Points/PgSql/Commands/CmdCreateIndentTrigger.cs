/*
 * Carries a table name, a column name and an identity column name for a PostgreSQL create-trigger
 * command.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model.Native;

namespace JALMEFEN.DbServices.Points.PgSql.Commands
{
	class CmdCreateIndentTrigger :
		CommandDbSpecific<PgSqlScripter>
	{
		public CmdCreateIndentTrigger(string tableName, string columnName, string identityColumnName)
		{
			TableName = tableName;
			ColumnName = columnName;
			IdentityColumnName = identityColumnName;
		}

		public string TableName { get; }
		public string ColumnName { get; }

		public string IdentityColumnName { get; }


		protected override IEnumerable<string> getSpecificSql(PgSqlScripter sql)
		{
			// The statements come entirely from the scripter's Script overload for this type; this
			// class only supplies the three names.
			return sql.Script(this);
		}

		public override SqlDialect dialect => SqlDialect.PgSql;

		public override CommandType CommandType => CommandType.Create | CommandType.Trigger;
	}
}
