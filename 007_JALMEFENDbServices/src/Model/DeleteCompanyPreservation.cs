namespace JALMEFEN.DbServices.Model
{
	/// <summary>
	/// What survives deleting a company's data: nothing, the snapshot tables, or also the Company row.
	/// </summary>
	public enum DeleteCompanyPreservation
	{
		None,
		Snapshots,
		Company,
	}
}
