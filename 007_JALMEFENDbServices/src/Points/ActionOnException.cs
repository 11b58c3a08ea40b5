namespace JALMEFEN.DbServices.Points
{
	/// <summary>
	/// What an executor does after a failed query. The executors name the same six actions in
	/// different words, so the other names are aliases: every name that stops (Interrupt, Throw,
	/// Cancel) rethrows like AbortRethrow.
	/// </summary>
	public enum ActionOnException
	{
		AbortRethrow = 0,
		AbortSilently = 1,
		SkipToNextQuery = 2,
		SkipToNextCommand = 3,
		RepeatQuery = 4,
		RepeatCommand = 5,

		Interrupt = AbortRethrow,
		Throw = AbortRethrow,
		ThrowException = AbortRethrow,
		Cancel = AbortRethrow,
		ThrowAll = AbortSilently,
		Ignore = SkipToNextQuery,
		Report = SkipToNextQuery,
		IgnoreAll = SkipToNextCommand,
		Retry = RepeatQuery,
		RetryPutServer = RepeatQuery,
		IgnoreOnServer = RepeatCommand,
	}
}
