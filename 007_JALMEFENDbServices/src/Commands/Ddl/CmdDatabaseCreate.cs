/*
 * Describes creating a database by name, with a maximum size in gigabytes and an optional
 * collation, for the scripter. It is marked database-invariant and turns one SQL Server error into
 * a readable message.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;
using System.Data.Common;

using SqlException = Microsoft.Data.SqlClient.SqlException;

namespace JALMEFEN.DbServices.Commands.Ddl
{
	public class CmdDatabaseCreate : CommandBase
	{
		public string dbName;
		public int dbMaxSizeGb;
		public string customCollation;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			return adapter.Script(this);
		}

		public override CommandType CommandType { get { return CommandType.Create | CommandType.Database; } }

		public override string ToString()
		{
			return string.Format("Create database " + dbName, Array.Empty<object>());
		}

		public override bool isDatabaseInvariant()
		{
			return true;
		}

		/// <summary>
		/// Only a SqlException with number 5170 is rewritten, into an ArgumentException naming the
		/// database and its .mdf and .ldf files, with the original kept as the inner exception;
		/// every other error goes to the base explanation.
		/// </summary>
		public override Exception ExplainException(DbException ex)
		{
			if (ex is SqlException { Number: 5170 })
			{
				return new ArgumentException(string.Format(
					"You cannot create a database named {0} on this server.\r\n" +
					"Please, either choose a different name for your database, or change logical and physical filename for the database that uses the {0}.mdf and/or {0}.ldf files on your SQL server.", dbName), ex);
			}

			return base.ExplainException(ex);
		}
	}

}
