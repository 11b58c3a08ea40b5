/*
 * Renames a constraint with sp_rename and object type 'OBJECT'. Both names go through quoteLiteral
 * because sp_rename takes them as string parameters, not identifiers. ToString marks the names
 * with backticks for display and is not the SQL that is sent.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Native;

using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	public class CmdRenameConstraint : CommandDbSpecific<MsSqlScripter>
	{
		public string ConstraintName;
		public string NewName;

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			yield return string.Format("exec sp_rename {0}, {1}, 'OBJECT'", sql.quoteLiteral(ConstraintName), sql.quoteLiteral(NewName));
		}

		public override CommandType CommandType { get { return CommandType.ServerVariables | CommandType.Special | CommandType.Constraints; } }
		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }

		public override string ToString()
		{
			return string.Format("exec sp_rename `{0}`, `{1}`, 'OBJECT'", ConstraintName, NewName);
		}
	}
}
