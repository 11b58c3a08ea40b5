/*
 * Scripts a PostgreSQL CALL of a named procedure, passing every argument as a quoted string
 * literal. It derives from CommandBase directly, so it checks the scripter type itself.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.PgSql.Commands
{
	public class CmdPgSqlStoredProcCall : CommandBase
	{
		private readonly string Name;
		private readonly List<string> Arguments;

		public CmdPgSqlStoredProcCall(string name, params string[] parameters)
		{
			Name = name;
			Arguments = parameters.ToList();
		}

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			// This is an iterator, so the InvalidOperationException for any non-PgSql scripter is
			// raised when the sequence is enumerated, not when getSQL is called.
			if (!(adapter is PgSqlScripter)) 
				throw new InvalidOperationException("");

			// Each argument has its quotes doubled, and a null becomes the empty literal ''; e.g.
			// arguments "it's" and null give ('it''s', '').
			yield return "CALL " + adapter.quoteColumn(Name) + "(" +
						 string.Join(", ", Arguments.Select(a => "'" + (a == null ? null : a.Replace("'", "''")) + "'")) + ")";
		}

		public override CommandType CommandType { get { return CommandType.Select | CommandType.Procedures; } }

		public override string ToString()
		{
			return "Call pgsql procedure `" + Name + "`";
		}

		public override int TimeOutRequested => 200;
	}
}
