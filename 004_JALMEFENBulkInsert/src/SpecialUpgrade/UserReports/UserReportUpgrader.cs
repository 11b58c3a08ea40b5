using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.UserReports
{
	/// <summary>
	/// One step that upgrades the XML of a user report. UpgradeHelper finds every implementation in
	/// the loaded assemblies and creates it through its parameterless constructor.
	/// </summary>
	public interface UserReportUpgrader
	{
		/// <summary>
		/// The step runs on reports whose version is lower than this number (yyyymmdd).
		/// </summary>
		int MaxVersionToUpgradeFrom { get; }

		int OrderNumber { get; }

		/// <summary>
		/// Returns true when the step changed the report.
		/// </summary>
		bool Upgrade(XElement entity);
	}
}
