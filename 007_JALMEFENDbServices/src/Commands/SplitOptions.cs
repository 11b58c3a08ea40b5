namespace JALMEFEN.DbServices.Commands
{
	/// <summary>
	/// How the rows of a table are shared between companies: one row for the whole database, one
	/// row per company, or shared rows visible to the companies in their mask. The number is passed
	/// to the database's split procedure.
	/// </summary>
	public enum SplitOptions
	{
		PerDbRecord = 0,
		PerCompanyRecord = 1,
		Shared = 2,

		Separate = PerDbRecord,
	}
}
