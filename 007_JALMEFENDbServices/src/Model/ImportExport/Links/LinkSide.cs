namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// There is no "none" member, so default(LinkSide) is Source.
	/// </summary>
	public enum LinkSide
	{
		Source,
		Target,
	}
}
