namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// The walk over the links that asks whether a link may be followed.
	/// </summary>
	public enum TraversingTask
	{
		ExistingDataCollection,
		CompareAgainstXmlInMemory,
		DesicionMakerPass,
		OrderTopological,
	}
}
