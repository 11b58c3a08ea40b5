/*
 * Wraps another command so it runs only on points where the supplied predicate returns true. SQL
 * generation is passed unchanged to the wrapped command, and the command type adds the Conditional
 * flag to the wrapped command's own flags.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Commands
{
	public class CmdConditional : CommandBase
	{
		public readonly Func<PointDbmsBase, bool> predicate;
		private readonly CommandBase Command;

		public override bool CanBeExecutedBy(PointDbmsBase point)
		{
			return predicate(point);
		}

		public CmdConditional(CommandBase command, Func<PointDbmsBase, bool> condition)
		{
			this.predicate = condition;
			this.Command = command;
		}

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			return Command.getSQL(adapter, options);
		}

		/// <summary>
		/// The bitwise OR keeps the inner command's flags, so a check for any of them still matches
		/// the wrapper.
		/// </summary>
		public override CommandType CommandType => CommandType.Conditional | Command.CommandType;

		public override string ToString()
		{
			return "IF (...) THEN " + Command?.ToString();
		}
	}
}
