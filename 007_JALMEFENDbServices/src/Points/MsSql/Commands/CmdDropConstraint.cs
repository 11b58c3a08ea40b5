/*
 * Generates an ALTER TABLE … DROP CONSTRAINT statement for SQL Server. The table goes through
 * quoteTable and the constraint name through quoteColumn. ToString renders the same statement, but
 * with PointMsSqlServer.GenericScripter in place of the scripter passed at run time.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Native;

using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	public class CmdDropConstraint : CommandDbSpecific<MsSqlScripter>
	{
		public string TableName;
		public string ConstraintName;

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			yield return toSql(sql);
			yield break;
		}

		private string toSql(MsSqlScripter sql)
		{
			return string.Format("ALTER TABLE {0} DROP CONSTRAINT {1}", sql.quoteTable(TableName), sql.quoteColumn(ConstraintName));
		}

		public override CommandType CommandType { get { return CommandType.Delete | CommandType.ServerVariables | CommandType.Special | CommandType.Constraints; } }
		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }

		public override string ToString()
		{
			return this.toSql(PointMsSqlServer.GenericScripter);
		}
	}
}
