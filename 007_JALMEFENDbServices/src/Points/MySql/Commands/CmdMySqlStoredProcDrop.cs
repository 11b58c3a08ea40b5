/*
 * Drops a MySQL stored procedure by name if it exists. Any scripter other than MySqlScripter
 * causes an InvalidOperationException, which is thrown only when the returned SQL is enumerated,
 * because getSQL is an iterator.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MySql.Commands
{
	public class CmdMySqlStoredProcDrop : CommandBase
	{
		public string Name;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
            if (!(adapter is MySqlScripter))
                throw new InvalidOperationException();
			yield return "DROP PROCEDURE IF EXISTS " + adapter.quoteColumn(Name);
		}

		public override CommandType CommandType
		{
			get { return CommandType.Delete | CommandType.Procedures; }
		}

		public override string ToString()
		{
			return $"Drop mysql procedure {Name}";
		}
	}
}
