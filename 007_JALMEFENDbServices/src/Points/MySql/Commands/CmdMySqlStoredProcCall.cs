/*
 * Produces a single MySQL CALL statement for a named stored procedure. Each argument is quoted as
 * a string literal.
 */
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MySql.Commands
{
	public class CmdMySqlStoredProcCall : CommandBase
	{
		public CmdMySqlStoredProcCall(string name, params string[] parameters)
		{
			Name = name;
			// The params array is copied into a list. With no arguments the call is rendered as
			// "CALL name()".
			Arguments = parameters.ToList();
		}

		public readonly string Name;
		public readonly List<string> Arguments; 

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
            // Only a MySqlScripter is accepted. Any other adapter raises
            // InvalidOperationException.
            if (!(adapter is MySqlScripter))
				throw new System.InvalidOperationException("");

			// The procedure name is quoted with the column-identifier quoting, and the arguments
			// are joined by ", ", for example CALL <name>('a', 'b').
			yield return "CALL " + adapter.quoteColumn(Name) + "(" + string.Join(", ", Arguments.Select(a => adapter.quoteLiteral(a))) + ")";
        }

		public override CommandType CommandType => CommandType.Select | CommandType.Procedures;

		public override string ToString() => $"Call mysql procedure `{Name}`";
		/// <summary>
		/// Asks for a 200-unit command timeout for this call.
		/// </summary>
		public override int TimeOutRequested => 200;
	}
}
