/*
 * Turns trigger and foreign-key enforcement for the current session on or off by setting
 * session_replication_role: 'origin' when Enable is true, 'replica' when it is false.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model.Native;

namespace JALMEFEN.DbServices.Points.PgSql.Commands
{
	public class CmdSwitchConstraintsGlobal : CommandDbSpecific<PgSqlScripter>
	{
		public bool Enable;

		public override CommandType CommandType { get { return CommandType.Database | CommandType.ServerVariables | CommandType.Special | CommandType.Constraints; } }

		protected override IEnumerable<string> getSpecificSql(PgSqlScripter sql)
		{
			yield return "SET session_replication_role  = " + (Enable ? "'origin'" : "'replica'");
		}

		public override SqlDialect dialect { get { return SqlDialect.PgSql; } }

		/// <summary>
		/// Shared instances: Enable is a public field, so changing it on one of them changes it for
		/// every caller using that instance.
		/// </summary>
		public static readonly CmdSwitchConstraintsGlobal Off = new CmdSwitchConstraintsGlobal() {Enable = false};
		public static readonly CmdSwitchConstraintsGlobal On = new CmdSwitchConstraintsGlobal() {Enable = true};
	}
}
