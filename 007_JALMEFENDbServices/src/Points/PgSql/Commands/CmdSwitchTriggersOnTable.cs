/*
 * Scripts ALTER TABLE ... ENABLE or DISABLE TRIGGER ALL for one table; the On and Off factories
 * take the table name from a TableHeader.
 */
using System.Collections.Generic;
using CommandType = JALMEFEN.DbServices.Commands.CommandType;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;

namespace JALMEFEN.DbServices.Points.PgSql.Commands
{
	public class CmdSwitchTriggersOnTable : CommandDbSpecific<PgSqlScripter>
	{
		private string _tableName;

		public bool Enable;

		/// <summary>
		/// Always true, so any caller that checks requiresSession treats this command as needing
		/// one.
		/// </summary>
		public override bool requiresSession()
		{
			return true;
		}

		public override CommandType CommandType => CommandType.Database | CommandType.ServerVariables | CommandType.Trigger | CommandType.Special;

		protected override IEnumerable<string> getSpecificSql(PgSqlScripter sql)
		{
			// The name is lower-cased and not passed through the scripter's quoting, e.g. "Orders"
			// gives "ALTER TABLE orders DISABLE TRIGGER ALL;".
			yield return "ALTER TABLE " + _tableName.ToLower() + " " + (Enable ? "ENABLE" : "DISABLE") + " TRIGGER ALL;";
		}

		public override SqlDialect dialect => SqlDialect.PgSql;

		public override string ToString()
		{
			return $"Switch {(Enable ? "ON" : "OFF")} triggers on table \"{_tableName}\"";
		}


		/// <summary>
		/// Only the table name is kept; the rest of the TableHeader is not used.
		/// </summary>
		public static CmdSwitchTriggersOnTable On(TableHeader toBe)
		{
			return new CmdSwitchTriggersOnTable { _tableName = toBe.Name, Enable = true };
		}
		public static CmdSwitchTriggersOnTable Off(TableHeader toBe)
		{
			return new CmdSwitchTriggersOnTable { _tableName = toBe.Name, Enable = false };
		}

	}
}
