namespace JALMEFEN.BulkInsert
{
	/// <summary>
	/// The kind of a SqlEvent; its number goes to an outside observer with each error event.
	/// </summary>
	public enum SqlEventType
	{
		/// <summary>An event built from an exception alone.</summary>
		Default = 0,
		/// <summary>A progress step: a message and a completion.</summary>
		IncrementStep = 1,
		/// <summary>An error of a bulk run, with the failing script when there is one.</summary>
		BulkError = 2,
	}
}
