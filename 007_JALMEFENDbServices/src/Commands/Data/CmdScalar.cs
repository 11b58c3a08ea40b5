/*
 * Wraps a scalar query for execution. The abstract base holds the query and only subclasses can
 * build it, while the generic form scripts it as exactly one SQL statement classed as a data
 * select.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.DbServices.Commands.Data
{
	public abstract class CmdScalar : CommandBase
	{
		public YaqlScalarQuery Query;

		protected CmdScalar()
		{ }
	}

	public class CmdScalar<T> : CmdScalar
	{
		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			yield return Query.ToSql(adapter, options);
		}

		public override CommandType CommandType => CommandType.Select | CommandType.Data;
	}
}
