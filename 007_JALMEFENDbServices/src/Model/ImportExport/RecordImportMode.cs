namespace JALMEFEN.DbServices.Model.ImportExport
{
	/// <summary>
	/// InsertAllUnconditional is first, so it is the default mode.
	/// </summary>
	public enum RecordImportMode
	{
		InsertAllUnconditional,
		Update,
		Replace,
		InsertOnlyComplement,
		InsertUpdateIntersection,
	}
}
