namespace JALMEFEN.DbServices.Model.ImportExport
{
	/// <summary>
	/// A value of a row that refers to another row's value, known once that row is written.
	/// </summary>
	public interface PxDataReference
	{
		bool WasOldValueProvided { get; }

		bool IsNewValueAssigned { get; }

		object GetOldValue();

		object GetNewValue();

		void SetValueFromDbCounterpart(object value);

		void SetValueAssignedByDatabase(object value);

		bool GenerateValueToInsert(out object toInsert, PxReferenceApplicationState state, int iCol, string rowId = null);
	}
}
