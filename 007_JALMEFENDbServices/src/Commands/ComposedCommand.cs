/*
 * Bundles an ordered list of commands into one. Scripting concatenates each sub-command's SQL in
 * list order, lazily. Execution runs each sub-command through its own executor against the same
 * point and context, and stops at the first null result.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JALMEFEN.DbServices.Commands
{
	public class ComposedCommand : CommandBase
	{
		public override CommandType CommandType { get; } = CommandType.Special;

		private readonly List<CommandBase> _commands;

		/// <summary>
		/// Keeps the given list itself, not a copy, so later changes to that list change what is
		/// scripted and executed.
		/// </summary>
		public ComposedCommand(List<CommandBase> commands)
		{
			_commands = commands;
		}

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			foreach (var c in _commands)
				foreach (var res in c.getSQL(adapter, options))
					yield return res;
		}

		public override bool CanBeExecutedBy(PointDbmsBase point)
		{
			// True when at least one sub-command can run on the point; an empty list gives false.
			return _commands.Any(c => c.CanBeExecutedBy(point));
		}

		public override CommandExecutor CreateExecutor(PointDbmsBase point, ExecutionContext context)
		{
			return new ComposedCommandExecutor(point, this, context);
		}

		private class ComposedCommandExecutor : DefaultExecutor<ComposedCommand>
		{
			public ComposedCommandExecutor(PointDbmsBase point, ComposedCommand command, ExecutionContext context) : base(point, command, context)
			{
			}

            public override int? Execute(Func<IDbCommand> cmdProvider)
            {
				int? result = null;
                foreach (var cmd in cmdBase._commands)
                {
					result = cmd.CreateExecutor(point, context)
								.Execute(cmdProvider);

					// A null from any step ends the run and is passed up. Otherwise the last
					// step's result is returned, so results 3 then 5 give 5. An empty list returns
					// null.
					if (result is null)
                        return null;
                }

				return result;
			}
        }
	}
}
