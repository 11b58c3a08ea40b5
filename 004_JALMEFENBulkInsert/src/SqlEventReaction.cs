namespace JALMEFEN.BulkInsert
{
	/// <summary>
	/// What an observer of SqlEvents wants done after an error; an outside observer answers with
	/// the number.
	/// </summary>
	public enum SqlEventReaction
	{
		Abort = 0,
		Retry = 1,
		Ignore = 2,
	}
}
