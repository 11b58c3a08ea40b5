namespace JALMEFEN.Common.Context
{
	/// <summary>
	/// Represents a slot store.
	/// </summary>
	[PXInternalUseOnly]
	public interface ISlotStore
	{
		/// <summary>
		/// Gets the value for the given key from the store.
		/// </summary>
		T Get<T>(string key);

		/// <summary>
		/// Sets the value for the given key to the store.
		/// </summary>
		void Set(string key, object value);

		/// <summary>
		/// Removes the value for the given key from the store.
		/// </summary>
		void Remove(string key);
	}
}
