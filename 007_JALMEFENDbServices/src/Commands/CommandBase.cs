/*
 * Defines the command contract. Each command yields SQL statements through a scripter and states
 * its type flags. It may refuse execution on a given point, check the row count of each statement
 * and supply its own executor. CommandDbSpecific limits a command to one scripter type: it
 * produces SQL only when the adapter matches and reports itself unexecutable on any other point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Commands
{
	public abstract class CommandBase
	{
		public abstract IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null);
		public virtual bool requiresSession()
		{
			return false;
		}

		// This flag tells the driver that it does not need to select database explicitly after executing a command
		public virtual bool isDatabaseInvariant()
		{
			return false;
		}

		public virtual int TimeOutRequested => 1;

		public abstract CommandType CommandType { get; }

		public virtual bool CanBeExecutedBy(PointDbmsBase point)
		{
			return true;
		}

		public virtual void ValidateTableNames(IDataSchema validNames)
		{
		}

		public virtual void EnsureScalarTypes(IDataSchema schema, DbmsPlatform pointPlatform)
		{
		}

		/// <summary>
		/// Subclasses return the row count expected from statement iStatement; null turns the check
		/// in validateResult off.
		/// </summary>
		protected virtual int? GetExpectedQueryResult(int iStatement)
		{
			return null;
		}

		public virtual string AffectedTable => null;

		public virtual string ToStringDetailed => ToString();

		/// <summary>
		/// Needs at least one flag from both the DdlCommands and the DdlObjects groups; a type with
		/// flags from only one group is not DDL.
		/// </summary>
		public bool IsDdlCommand => (CommandType & CommandType.DdlCommands) != 0 && (CommandType & CommandType.DdlObjects) != 0;

		internal virtual ActionOnException whatToDoOnFalseTimeout(PointDbmsBase point, ref int? lastExecResult, int iAttempt)
		{
			return ActionOnException.AbortRethrow;
		}

		/// <summary>
		/// Returns null when no count is expected for that statement or the count matches.
		/// Otherwise it returns, rather than throws, an exception tied to this command; for
		/// example, expected 1 and got 0.
		/// </summary>
		public ScriptExecutionException validateResult(int? returnedValue, int iStatement, string query)
		{
			var exp = GetExpectedQueryResult(iStatement);
			if (exp == null || returnedValue == exp)
				return null;

			return new ScriptExecutionException(
				new ArgumentOutOfRangeException("Number of rows", $"Command expected {exp} rows to be returned, but the result is {returnedValue}"),
				query)
			{ RelatedCommand = this };
		}

		public virtual CommandExecutor CreateExecutor(PointDbmsBase point, ExecutionContext context)
		{
			return new DefaultExecutor<CommandBase>(point, this, context);
		}

		public virtual Exception ExplainException(System.Data.Common.DbException ex)
		{
			return null;
		}
	}

	public abstract class CommandExecutorBase : CommandExecutor
	{
		/// <summary>Null means that the command does not set the variable in the session.</summary>
		public abstract int? Execute(Func<System.Data.IDbCommand> commandSupplier);
	}

	public abstract class CommandDbSpecific<T> : CommandBase
		where T : SqlScripterBase
	{
		/// <summary>
		/// Sealed so no subclass can skip the type check; an adapter of another type yields no
		/// statements.
		/// </summary>
		public sealed override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			if (adapter is T specitificSql)
				return getSpecificSql(specitificSql);

			return Enumerable.Empty<string>();
		}

		public override bool CanBeExecutedBy(PointDbmsBase point)
		{
			return point.Scripter is T;
		}

		protected abstract IEnumerable<string> getSpecificSql(T sql);

		public abstract SqlDialect dialect { get; }
	}
}
