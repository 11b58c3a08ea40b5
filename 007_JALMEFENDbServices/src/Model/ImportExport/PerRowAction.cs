namespace JALMEFEN.DbServices.Model.ImportExport
{
	public enum PerRowAction
	{
		/// <summary>
		/// Undecided is first, so a new or default value is Undecided until a decision is made.
		/// </summary>
		Undecided,
		Skip,
		Insert,
		Update,
		Drop,
	}
}
