/*
 * Emits the scripter's app-role creation scripts for dbName and schemaName, then three statements
 * that set the owner of the schema's tables, sequences and trigger functions. Both fields must be
 * set before scripting.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model.Native;

namespace JALMEFEN.DbServices.Points.PgSql.Commands
{
	public class CmdAlterSchemaOwner : CommandDbSpecific<PgSqlScripter>
	{
		public string dbName;
		public string schemaName;

		protected override IEnumerable<string> getSpecificSql(PgSqlScripter sql)
		{
			// The role scripts are yielded first, in the scripter's own order, ahead of the owner
			// changes.
			foreach (var script in sql.GetCreateAppRole(dbName, schemaName))
			{
				yield return script;
			}

			yield return sql.GetSetTableOwnerToAppRole(schemaName);
			yield return sql.GetSetSequenceOwnerToAppRole(schemaName);
			yield return sql.GetSetTriggerFunctionOwnerToAppRole(schemaName);
		}

		public override CommandType CommandType => CommandType.Database | CommandType.Special;

		public override SqlDialect dialect { get { return SqlDialect.PgSql; } }
	}
}
