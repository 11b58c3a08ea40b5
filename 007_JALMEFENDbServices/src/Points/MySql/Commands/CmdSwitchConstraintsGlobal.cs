/*
 * Turns MySQL foreign-key and unique-index checking on or off. Each enabled Affects flag yields
 * one SET statement, with 1 or 0 chosen by Enable. requiresSession returns true because these
 * plain SET statements change session variables, so they only affect later commands on the same
 * session.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MySql.Commands
{
	public class CmdSwitchConstraintsGlobal : CommandDbSpecific<MySqlScripter>
	{
		public bool Enable;

		public bool AffectsForeigns = true;
		public bool AffectsUniqueIndexes = true;

		public override bool requiresSession()
		{
			return true;
		}

		public override CommandType CommandType
		{
			get { return CommandType.Database | CommandType.ServerVariables | CommandType.Special | CommandType.Constraints; }
		}

		protected override IEnumerable<string> getSpecificSql(MySqlScripter sql)
		{
			if (AffectsForeigns)
				yield return "SET FOREIGN_KEY_CHECKS = " + (Enable ? "1" : "0");
			if (AffectsUniqueIndexes)
				yield return "SET UNIQUE_CHECKS = " + (Enable ? "1" : "0");
		}

		public override SqlDialect dialect
		{
			get { return SqlDialect.MySql; }
		}

		/// <summary>
		/// Shared instances that leave both Affects flags true, so each one emits two statements.
		/// Off, for example, yields SET FOREIGN_KEY_CHECKS = 0 and then SET UNIQUE_CHECKS = 0.
		/// </summary>
		public static CmdSwitchConstraintsGlobal Off = new CmdSwitchConstraintsGlobal { Enable = false };
		public static CmdSwitchConstraintsGlobal On = new CmdSwitchConstraintsGlobal { Enable = true };
	}
}
