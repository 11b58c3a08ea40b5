/*
 * Emits SET IDENTITY_INSERT for TableName: ON by default, or OFF when constructed with false. ON
 * allows explicit values to be inserted into the table's identity column. TableName is assigned
 * separately, not by the constructor.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Native;

using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	public class CmdIdentityInsert : CommandDbSpecific<MsSqlScripter>
	{
		public string TableName;
		public bool newState;

		public CmdIdentityInsert(bool newValue = true)
		{
			newState = newValue;
		}

		public override CommandType CommandType { get { return CommandType.Update | CommandType.ServerVariables; } }

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			yield return string.Format("SET IDENTITY_INSERT {0} {1}", sql.quoteTable(TableName), newState ? "ON" : "OFF");
		}

		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }
	}
}
