/*
 * Exception types for the script executor. Two of them carry the ScriptDom fragment that could not
 * be handled along with a reason. The other two carry a node or a label string, each with an
 * optional message.
 */
using System;
using Microsoft.SqlServer.TransactSql.ScriptDom;

#nullable enable

namespace JALMEFEN.BulkInsert.ScriptExecutor;

public class CantExecuteScriptException : Exception
{
	public readonly TSqlFragment Fragment;
	public readonly string? Script;

	/// <summary>
	/// The reason becomes the exception Message; script may be null.
	/// </summary>
	public CantExecuteScriptException( TSqlFragment frag, string reason, string? script ) : base( reason )
	{
		Fragment = frag;
		Script = script;
	}
}

public class SqlVmBreakWhileException : Exception
{
	public TSqlFragment Node;

	public SqlVmBreakWhileException( TSqlFragment node, string? message = null ) : base( message )
	{
		this.Node = node;
	}
}

public class SqlVmGoToException : Exception
{
	public readonly string Label;

	/// <summary>
	/// Label is the only data carried, and it is kept exactly as given.
	/// </summary>
	public SqlVmGoToException( string label, string? message = null ) : base( message )
	{
		Label = label;
	}
}

public class CantEvaluateNodeException : Exception
{
	public readonly TSqlFragment Fragment;

	public CantEvaluateNodeException( TSqlFragment frag, string reason ) : base( reason )
	{
		Fragment = frag;
	}
}
