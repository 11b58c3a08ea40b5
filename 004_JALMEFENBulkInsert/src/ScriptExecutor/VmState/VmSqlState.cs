/*
 * Holds the running state of a SQL script interpreter: a value stack, declared variables, cursors
 * looked up case-insensitively, the current block depth and the warnings gathered during
 * execution. Warnings are created lazily and reach callers only through FlushWarnings, which
 * replays them in insertion order and then empties the list.
 */
using System;
using System.Collections.Generic;

using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;

using static JALMEFEN.BulkInsert.ScriptExecutor.SqlExecutor;

namespace JALMEFEN.BulkInsert.ScriptExecutor.VmState
{

	public class VmSqlState
	{
		public readonly Stack<object> DataStack = new Stack<object>();

		public readonly VmSqlVariables Variables;

		public readonly Dictionary<string, YaqlCursor> Cursors = new Dictionary<string, YaqlCursor>(StringComparer.OrdinalIgnoreCase);

		private int _scopeDepth;
		public VmSqlState(DbmsPlatform platform)
		{
			Variables = new VmSqlVariables(platform);
		}

		public int ScopeDepth
		{
			set
			{
				// Variables is told first, so names declared deeper than the new depth are dropped
				// before the depth is stored.
				Variables.OnScopeChanged(value);

				_scopeDepth = value;
			}
			get => _scopeDepth;
		}

		/// <summary>
		/// When true, means scalar executable is currently being fetched and we should bypass exceptions because of existence operator.
		/// </summary>
		public bool InsideExists;

		private List<ExecutionEvent> Warnings;

		public void Warning(Microsoft.SqlServer.TransactSql.ScriptDom.TSqlFragment where, string what)
		{
			Warnings ??= new List<ExecutionEvent>();

			Warnings.Add(new ExecutionEvent(where, ExecutionStatus.Warning, what));
		}

		public void FlushWarnings(Action<ExecutionEvent> observer)
		{
			if (Warnings == null)
				return;

			foreach (var warning in Warnings)
				observer(warning);

			Warnings.Clear();
		}

		/// <summary>
		/// Warnings and ScopeDepth are left as they are.
		/// </summary>
		public void Clear()
		{
			DataStack.Clear();
			Variables.Clear();
			Cursors.Clear();
		}
	}
}
