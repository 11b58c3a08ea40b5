/*
 * Describes one unit of data to load: a tag, the target company ids, and either an adb folder or a
 * folder of XML delta files, plus a check for whether there is anything to load.
 */
using JALMEFEN.DbServices.Points.FileSystem;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JALMEFEN.BulkInsert.Installer
{
	public class DataInsertionRequest
	{
		public string Tag;
		public int[] TargetCompanies;
		public HashSet<string> ExcludedTables = new HashSet<string>();
		public bool IncludeCustomization;
		public string FolderWithAdbs;
		public string FolderWithDeltas;
		public bool IsLocale;

		public DataInsertionRequest(string tag)
		{
			Tag = tag;
		}

		public bool HasAnyData()
		{
			// True when the adb folder holds a file of any known format, searched in all
			// subfolders, or the delta folder holds an .xml file at its top level.
			return
				(
					(FolderWithAdbs != null)
					&&
					(
						PointFileSystem.formats.Any(f => f.Value.IsFoundInFolder(FolderWithAdbs, SearchOption.AllDirectories))
					)
				)
				||
				(
					(FolderWithDeltas != null) &&
					Directory.EnumerateFiles(FolderWithDeltas, "*.xml").Any()
				);
		}

		public override string ToString()
		{
			var hasDelta = FolderWithDeltas != null;
			// When both folders are set, the text names the delta folder; targets {2, 5} print as
			// "companies (2 ,5)".
			var path = hasDelta ? FolderWithDeltas : FolderWithAdbs;
			var targets =
				TargetCompanies.Length == 1 ? "company " + TargetCompanies[0] :
				TargetCompanies.Length > 1 ? "companies (" + string.Join(" ,", TargetCompanies) + ")" :
				"no company";
			return $"Data insertion ({(hasDelta ? "delta" : "adb")}) for {Tag} to from {path} to {targets}";
		}
	}
}
