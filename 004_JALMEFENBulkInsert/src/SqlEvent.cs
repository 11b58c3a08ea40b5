/*
 * Event record for SQL execution progress or errors, built either as a progress step, a plain
 * message, or a bulk error derived from an exception.
 */
using System;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.BulkInsert
{
	public class SqlEvent
	{
		public string Message { get; set; }
		public string Script { get; set; }
		public double Completion { get; set; }
		public Exception Error { get; set; }
		public SqlEventType Type { get; set; }

		public SqlEvent(Exception error)
		{
			// Type is not set here, so it keeps the enum's default value unless the caller assigns
			// it.
			Error = error;
		}

		public SqlEvent(string message, double completion)
		{
			Type = SqlEventType.IncrementStep;
			Message = message;
			Completion = completion;
		}

		public SqlEvent(string message, Exception error, string script = null)
		{
			Type = SqlEventType.Default;
			Message = message;
			Error = error;
			Script = script;
		}

		internal static SqlEvent fromException(Exception ex)
		{
			var result = new SqlEvent(ex) { Type = SqlEventType.BulkError };
			var scriptException = ex as ScriptExecutionException;
			if (scriptException != null)
			{
				result.Script = scriptException.RelatedQuery;
				// If RelatedCommand is null, Message stays null and the next line falls back to
				// the exception's own message.
				result.Message = scriptException.RelatedCommand?.ToString();
			}
			result.Message = result.Message ?? ex.Message;
			return result;
		}
	}
}
