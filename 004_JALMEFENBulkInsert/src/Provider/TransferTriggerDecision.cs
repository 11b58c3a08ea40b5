namespace JALMEFEN.BulkInsert.Provider
{
	/// <summary>
	/// What a transfer trigger wants done with a row.
	/// </summary>
	public enum TransferTriggerDecision
	{
		/// <summary>The row is copied unless another trigger skips it.</summary>
		Continue,
		/// <summary>The row is not copied.</summary>
		SkipToNextRow,
		/// <summary>Neither this row nor any later one is copied.</summary>
		StopProcessing,
	}
}
