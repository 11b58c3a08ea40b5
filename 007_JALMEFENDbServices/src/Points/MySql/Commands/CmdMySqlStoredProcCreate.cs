/*
 * Generates a MySQL CREATE PROCEDURE statement with an empty parameter list. Body is placed
 * verbatim between BEGIN and END lines separated by Environment.NewLine.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MySql.Commands
{
	/// <summary>
	/// Creates a stored procedure "Name" with the given "Body"
	/// </summary>
	public class CmdMySqlStoredProcCreate : CommandBase
	{
		public override CommandType CommandType => CommandType.Create | CommandType.Procedures;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			// Only a MySqlScripter is accepted. Any other adapter throws
			// InvalidOperationException.
			if(!(adapter is MySqlScripter))
				throw new System.InvalidOperationException("");

			// Name is quoted as an identifier. Body is inserted unchanged, so it must already be
			// valid MySQL procedure code.
			yield return $"CREATE PROCEDURE {adapter.quoteColumn(Name)}(){Environment.NewLine}BEGIN{Environment.NewLine}" +
				$"{Body}{Environment.NewLine}END";
		}

		public string Name;
		public string Body;

		public override string ToString() => $"Create mysql update procedure {Name}";
	}
}
