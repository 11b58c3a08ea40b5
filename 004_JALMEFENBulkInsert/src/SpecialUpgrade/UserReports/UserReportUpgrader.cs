namespace JALMEFEN.BulkInsert.SpecialUpgrade.UserReports
{
	/// <summary>
	/// One step that upgrades the XML of a user report. UpgradeHelper finds every implementation in
	/// the loaded assemblies and creates it through its parameterless constructor.
	/// </summary>
	public interface UserReportUpgrader
	{
	}
}
