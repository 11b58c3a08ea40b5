/*
 * Describes dropping a database by name for the scripter; like creation it is marked
 * database-invariant, and it is classed as a database delete.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace JALMEFEN.DbServices.Commands.Ddl
{
	public class CmdDatabaseDrop : CommandBase
	{
		public string dbName;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			return adapter.Script(this);
		}

		public override CommandType CommandType { get { return CommandType.Delete | CommandType.Database; } }


		public override string ToString()
		{
			// The name is joined into the text before formatting, and no arguments are supplied.
			return string.Format("Drop database " + dbName, Array.Empty<object>());
		}

		public override bool isDatabaseInvariant()
		{
			return true;
		}
	}

}
