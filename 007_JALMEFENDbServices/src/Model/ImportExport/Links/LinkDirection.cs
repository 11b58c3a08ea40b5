namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// Undefined is zero, so an unset field or default value reads as Undefined.
	/// </summary>
	public enum LinkDirection
	{
		Undefined = 0,
		SourceToTarget,
		TargetToSource,
	}
}
