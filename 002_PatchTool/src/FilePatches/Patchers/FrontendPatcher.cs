/*
 * Applies a frontend patch to a site folder and rebuilds the per-tenant customized screens. Patch
 * copies the FrontendSources and Scripts\Screens folders of the patch over the site and replaces
 * the generated App_Data folders wholesale. RepublishUICustomization collects the tenant screen
 * folders and first tries the customization engine. If that does not succeed, it builds each
 * tenant with npm while the development folder is moved out of the way. Before each tenant build
 * it writes a temporary levels.json that maps each screen file to a customization level read from
 * the database. The levels are filtered by the projects listed in CustomizationPublishedInfo.xml,
 * and npm logs written during the engine run or the build are copied to the configured log
 * directory.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PatchTool.Configuration;
using PatchTool.Helpers;
using PatchTool.SqlServices.DbAccessor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace PatchTool.FilePatches.Patchers
{
	class FrontendPatcher
	{
		/// <summary>
		/// The first two entries also pass IsUiFile, so IsUiGeneratedFile is true only for paths
		/// under the two App_Data entries, and Patch restores only those two as whole directories.
		/// </summary>
		public static readonly string[] UI_BACKUP_DIR_NAMES = new string[]{
			@"Scripts\Screens",										// old format
			@"FrontendSources\screen\src\customizationScreens",		// 20.207+ per tenant screens with fixed names
			@"App_Data\TSScreenInfo",								// 21.202+ screen model for screens with floating names
			@"App_Data\TSCompleteScreens"							// 21.203+ merged changed modified fragment and full screens
		};
		public const string FRONTEND_SOURCES_DIR_NAME = @"FrontendSources";
		public const string SCREENS_DIR_NAME = @"Scripts\Screens";
		private const string PerTenantFilePrefix = "PerTenantFile#";
		/// <summary>
		/// Level written to levels.json for every file without a database level, including every
		/// file when the database levels are unavailable.
		/// </summary>
		private const int UnknownCustomizationLevel = 0;

		readonly FolderConfiguration _folderOptions;
		readonly FolderHelper _folderHelper;
		readonly NodeJsCompiler _nodeJsCompiler;
		readonly CustomizationEngineHelper _customizationEngineHelper;
		readonly PatchTool.SqlServices.DbAccessor.IDbAccessor _dbAccessor;
		readonly DatabaseConfiguration _databaseConfiguration;
		readonly ILogger<FrontendPatcher> _logger;

		public FrontendPatcher(
			Microsoft.Extensions.Options.IOptions<FolderConfiguration> folderOptions,
			FolderHelper folderHelper,
			NodeJsCompiler nodeJsCompiler,
			ILogger<FrontendPatcher> logger,
			PatchTool.SqlServices.DbAccessor.IDbAccessor dbAccessor,
			Microsoft.Extensions.Options.IOptions<DatabaseConfiguration> databaseConfiguration,
			CustomizationEngineHelper customizationEngineHelper)
		{
			_folderOptions = folderOptions.Value;
			_folderHelper = folderHelper;
			_nodeJsCompiler = nodeJsCompiler;
			_customizationEngineHelper = customizationEngineHelper;
			_dbAccessor = dbAccessor;
			_databaseConfiguration = databaseConfiguration.Value;
			_logger = logger;
		}

		/// <summary>
		/// Walks every subdirectory recursively and stops at the first one whose path relative to
		/// folder passes IsUiFile. Only directory paths are tested, so loose files in the root of
		/// folder never make this true.
		/// </summary>
		public bool FolderContainsUiPatch(string folder)
		{
			foreach (var directoryPath in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories))
			{
				var relativePath = _folderHelper.GetRelativePath(directoryPath, folder);

				if (IsUiFile(relativePath))
				{
					return true;
				}
			}

			return false;
		}

		public bool IsUiFile(string relativePath)
		{
			return relativePath.StartsWith(FRONTEND_SOURCES_DIR_NAME, StringComparison.InvariantCultureIgnoreCase)
				|| relativePath.StartsWith(SCREENS_DIR_NAME, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Example: "App_Data\TSScreenInfo\x" gives true. "Scripts\Screens\x" gives false, because
		/// IsUiFile already claims it even though it is also in UI_BACKUP_DIR_NAMES.
		/// </summary>
		public bool IsUiGeneratedFile(string relativePath)
		{
			return !IsUiFile(relativePath) && UI_BACKUP_DIR_NAMES.Any(dir => relativePath.StartsWith(dir, StringComparison.InvariantCultureIgnoreCase));
		}

		public void Patch(string sitePath, string patchPath)
		{
			// Both folders are checked before anything is copied, so a wrong path throws without
			// touching the site.
			if (!Directory.Exists(sitePath))
			{
				throw new DirectoryNotFoundException($"The site path directory '{sitePath}' does not exist.");
			}
			if (!Directory.Exists(patchPath))
			{
				throw new DirectoryNotFoundException($"The frontend patch directory '{patchPath}' does not exist.");
			}

			string patchFrontendSourcesDir = Path.Combine(patchPath, FRONTEND_SOURCES_DIR_NAME);
			string siteFrontendSourcesDir = Path.Combine(sitePath, FRONTEND_SOURCES_DIR_NAME);

			string patchScreensDir = Path.Combine(patchPath, SCREENS_DIR_NAME);
			string siteScreensDir = Path.Combine(sitePath, SCREENS_DIR_NAME);

			if (Directory.Exists(patchFrontendSourcesDir))
			{
				_logger.LogInformation("Copying patch Frontend source directory {srcPath} to site directory {dstPath} ...", patchFrontendSourcesDir, siteFrontendSourcesDir);
				_folderHelper.CopyFolderNative(patchFrontendSourcesDir, siteFrontendSourcesDir, overwrite: true);
			}

			if (Directory.Exists(patchScreensDir))
			{
				// The cshtml and html files should be removed explicitly during update the screens folder.
				// The site screens folder once can contain both cshtml and html which new files with the same name.
				var newExtensions = Directory.GetFiles(patchScreensDir).Select(f => Path.GetExtension(f).ToLowerInvariant()).ToHashSet();
				// Only top-level files are compared, and only by extension. Example: if the patch
				// holds a.html and b.js, then every site file ending in .html or .JS is deleted
				// (case-insensitive), while x.cshtml and the tenant subdirectories stay.
				var existingToRemove = Directory.Exists(siteScreensDir)
					? Directory.GetFiles(siteScreensDir, "*", SearchOption.TopDirectoryOnly)
					: Array.Empty<string>();
				foreach (var existingFile in existingToRemove)
				{
					if (newExtensions.Contains(Path.GetExtension(existingFile).ToLowerInvariant()))
					{
						_logger.LogDebug("Removing {File} ...", existingFile);
						File.Delete(existingFile);
					}
				}

				_logger.LogInformation("Copying patch screens directory {srcPath} to site directory {dstPath} ...", patchScreensDir, siteScreensDir);
				_folderHelper.CopyFolderNative(patchScreensDir, siteScreensDir, overwrite: true);
			}

			foreach (var dir in UI_BACKUP_DIR_NAMES)
			{
				// Skips the entries already copied above as UI sources, leaving only the App_Data
				// generated folders.
				if (IsUiFile(dir))
				{
					continue;
				}

				var patchDir = Path.Combine(patchPath, dir);
				if (!Directory.Exists(patchDir))
				{
					continue;
				}

				var siteDir = Path.Combine(sitePath, dir);
				_logger.LogInformation("Restoring the generated directory {dstPath} from {srcPath} ...", siteDir, patchDir);
				// Deleting before copying makes the site folder an exact copy of the patch folder,
				// so generated files absent from the patch do not survive.
				_folderHelper.DeleteDirectory(siteDir);
				_folderHelper.CopyFolderNative(patchDir, siteDir, overwrite: true);
			}
		}

		public void RepublishUICustomization(string sitePath)
		{
			string siteFrontendSourcesDir = Path.Combine(sitePath, FRONTEND_SOURCES_DIR_NAME);

			// Keys are tenant folder names, and each value is a non-empty list of screen folder
			// names. An empty result ends the method before the engine or npm is involved.
			var tenantScreens = CollectTenantScreens(sitePath);
			if (!tenantScreens.Any())
			{
				_logger.LogInformation("No tenant screens found, skipping tenant screen compilation.");
				return;
			}

			// A successful engine republish skips the orphan cleanup and the legacy npm build
			// entirely.
			if (TryEngineRepublish(sitePath, tenantScreens.Keys.ToArray()))
			{
				return;
			}

			// Runs before compiling, so output folders of tenants that no longer have sources are
			// removed, while folders of tenants that are still built are cleaned per tenant later.
			CleanOrphanTenantOutputs(sitePath, tenantScreens);

			// The svelte compiler (autoDependencies in svelte.config.js) walks the whole development
			// subtree and fails the entire build with svelte(1005) if any svelte file uses an
			// identifier it does not recognize. If the development folder is left outdated from a
			// previous version, its old svelte files break the build and make this patch
			// look incompatible. Moving the folder aside makes sure only the actual current customer
			// screens are compiled, and the folder is restored after the build.
			string movedAsideDevelopmentDir = MoveDevelopmentFolderAside(siteFrontendSourcesDir);
			try
			{
				RunTenantScreenCompilation(sitePath, siteFrontendSourcesDir, tenantScreens);
			}
			finally
			{
				// Runs even when the build throws, so the customer's development sources come back
				// before the exception reaches the caller.
				RestoreDevelopmentFolder(siteFrontendSourcesDir, movedAsideDevelopmentDir);
			}
		}

		/// <summary>
		/// Returns false when database work is disabled, when the helper throws (the exception is
		/// logged and swallowed), or when the helper itself reports failure. A false result sends
		/// the caller to the npm build.
		/// </summary>
		private bool TryEngineRepublish(string sitePath, string[] tenants)
		{
			if (_databaseConfiguration.SkipDbWork)
			{
				_logger.LogInformation("Database access is not available, the customization engine republication is skipped.");
				return false;
			}

			DateTime includeStartDt = DateTime.Now;
			try
			{
				return _customizationEngineHelper.TryRepublishCustomization(sitePath, tenants);
			}
			catch (Exception e)
			{
				_logger.LogWarning(e, "The customization engine republication failed, falling back to the legacy build.");
				return false;
			}
			finally
			{
				// In finally so engine logs are collected on success and on failure. The start
				// time limits the copy to log files written during this attempt.
				CopyNpmLogs(sitePath, includeStartDt);
			}
		}

		private void CleanOrphanTenantOutputs(string sitePath, Dictionary<string, List<string>> tenantScreens)
		{
			string tenantOutputRootDir = Path.Combine(sitePath, SCREENS_DIR_NAME);
			if (!Directory.Exists(tenantOutputRootDir))
			{
				return;
			}

			// Tenant names are matched against the dictionary keys of CollectTenantScreens, which
			// use the default ordinal comparer.
			foreach (var tenantOutputDir in Directory.GetDirectories(tenantOutputRootDir))
			{
				string outputTenantName = Path.GetFileName(tenantOutputDir);
				if (tenantScreens.ContainsKey(outputTenantName))
				{
					continue;
				}

				// Only ever remove directories that look like customization tenant builds. The output root
				// may also contain the plain copies of other lines (for example the GI designer screens).
				bool looksLikeTenantBuildOutput = Directory.EnumerateFiles(tenantOutputDir, "*.bundle.js", SearchOption.TopDirectoryOnly).Any();
				if (!looksLikeTenantBuildOutput)
				{
					_logger.LogWarning("Directory '{path}' does not look like a tenant build output, leaving it as is.", tenantOutputDir);
					continue;
				}

				_logger.LogInformation("Removing the tenant output directory '{path}' because tenant '{tenant}' has no customization screen sources.", tenantOutputDir, outputTenantName);
				try
				{
					// A failed delete is only logged, so one locked folder does not stop the
					// cleanup of the others or the build.
					_folderHelper.DeleteDirectory(tenantOutputDir);
				}
				catch (Exception e)
				{
					_logger.LogWarning(e, "Failed to remove the tenant output directory '{path}', stale files may remain.", tenantOutputDir);
				}
			}
		}

		private void RunTenantScreenCompilation(string sitePath, string siteFrontendSourcesDir, Dictionary<string, List<string>> tenantScreens)
		{
			_logger.LogInformation("Starting UI compilation");
			DateTime includeStartDt = DateTime.Now;
			try
			{
				// Fetches the node modules once for all tenants, before any tenant build. An
				// exception here or in a build propagates to RepublishUICustomization after the
				// logs are copied.
				_nodeJsCompiler.NpmRunGetmodules(sitePath, siteFrontendSourcesDir);

				string screenBuildDir = Path.Combine(siteFrontendSourcesDir, "screen");
				RunTenantBuilds(sitePath, screenBuildDir, tenantScreens);
			}
			finally
			{
				CopyNpmLogs(sitePath, includeStartDt);
			}
		}

		// Returns the path of the development backup folder or null if the folder was absent or could not be moved.
		private string MoveDevelopmentFolderAside(string siteFrontendSourcesDir)
		{
			// A missing development folder returns null, which makes RestoreDevelopmentFolder do
			// nothing.
			string developmentDir = Path.Combine(siteFrontendSourcesDir, "screen", "src", "development");
			if (!Directory.Exists(developmentDir))
			{
				return null;
			}

			string backupDir = Path.Combine(siteFrontendSourcesDir, "screen", "development_backup");
			// Picks the first free backup name. Example: if development_backup and
			// development_backup_2 already exist, the folder goes to development_backup_3.
			int backupUniquePostfix = 2;
			while (Directory.Exists(backupDir))
			{
				backupDir = Path.Combine(siteFrontendSourcesDir, "screen", $"development_backup_{backupUniquePostfix}");
				backupUniquePostfix++;
			}

			try
			{
				Directory.Move(developmentDir, backupDir);
				_logger.LogInformation("Moved the development folder {path} to {backupPath} to prevent build failures from outdated customization code.", developmentDir, backupDir);
				return backupDir;
			}
			catch (Exception e)
			{
				_logger.LogWarning(e, "Failed to move the development folder {path} aside, removing it instead.", developmentDir);
				// After this delete the method returns null, so nothing is restored and the
				// development folder is gone after the build.
				_folderHelper.DeleteDirectory(developmentDir);
				return null;
			}
		}

		private void RestoreDevelopmentFolder(string siteFrontendSourcesDir, string backupDir)
		{
			// Handles both the null result of MoveDevelopmentFolderAside and a backup that
			// disappeared during the build.
			if (backupDir == null || !Directory.Exists(backupDir))
			{
				return;
			}

			string developmentDir = Path.Combine(siteFrontendSourcesDir, "screen", "src", "development");
			try
			{
				// Directory.Move fails when the target exists. The newer folder is kept, and the
				// backup is left where it is rather than merged.
				if (Directory.Exists(developmentDir))
				{
					_logger.LogWarning("The development folder {path} reappeared during the build, the pre-build copy remains at {backupPath}.", developmentDir, backupDir);
					return;
				}

				Directory.Move(backupDir, developmentDir);
				_logger.LogInformation("Restored the development folder {path} after the tenant screen build.", developmentDir);
			}
			catch (Exception e)
			{
				// Exceptions are swallowed because this runs in a finally block and must not
				// replace an exception thrown by the build.
				_logger.LogWarning(e, "Failed to restore the development folder from {backupPath}, the folder remains there.", backupDir);
			}
		}

		private Dictionary<string, List<string>> CollectTenantScreens(string sitePath)
		{
			var result = new Dictionary<string, List<string>>();
			string customizationScreensDir = Path.Combine(sitePath, FRONTEND_SOURCES_DIR_NAME, "screen", "src", "customizationScreens");

			if (!Directory.Exists(customizationScreensDir))
			{
				_logger.LogInformation("No customization screens directory found at {path}, skipping tenant screen collection.", customizationScreensDir);
				return result;
			}

			// Expected layout is customizationScreens\<tenant>\screens\<two-character
			// folder>\<screen folder>. Example: screens\SO\SO301000 adds "SO301000", while
			// screens\SO\AR101000 and anything under screens\ABC are ignored.
			foreach (var tenantDir in Directory.GetDirectories(customizationScreensDir))
			{
				string tenantName = Path.GetFileName(tenantDir);
				string screensDir = Path.Combine(tenantDir, "screens");

				if (!Directory.Exists(screensDir))
				{
					_logger.LogInformation("Tenant '{tenant}' has no customized screens, skipping.", tenantName);
					continue;
				}

				var screenFolders = new List<string>();
				var twoLetterDirs = Directory.GetDirectories(screensDir);
				foreach (var twoLetterDir in twoLetterDirs)
				{
					string twoLetterDirName = Path.GetFileName(twoLetterDir);
					if (twoLetterDirName.Length != 2)
					{
						continue;
					}

					var screenFolderDirs = Directory.GetDirectories(twoLetterDir);
					foreach (var screenFolderDir in screenFolderDirs)
					{
						string screenFolderName = Path.GetFileName(screenFolderDir);
						// The screen folder must start with its parent's two characters, compared
						// case-insensitively, so screens\so\SO301000 also counts.
						if (screenFolderName.StartsWith(twoLetterDirName, StringComparison.OrdinalIgnoreCase))
						{
							screenFolders.Add(screenFolderName);
						}
					}
				}

				// Tenants without any matching screen folder are left out, so every key in the
				// result has at least one screen.
				if (screenFolders.Any())
				{
					_logger.LogInformation("Found tenant '{tenant}' with {count} screens.", tenantName, screenFolders.Count);
					result[tenantName] = screenFolders;
				}
				else
				{
					_logger.LogWarning("Tenant directory '{tenant}' contains no screen folders, skipping.", tenantName);
				}
			}

			return result;
		}

		private void RunTenantBuilds(string sitePath, string screenBuildDir, Dictionary<string, List<string>> tenantScreens)
		{
			// Read levels from database once for all tenants
			var dbLevels = QueryCustomizationLevels(sitePath);

			foreach (var kvp in tenantScreens)
			{
				var tenantName = kvp.Key;
				var screenFolders = kvp.Value;
				// Example: screens SO301000 and AR101000 are passed to npm as "SO301000,AR101000".
				var screensWithComma = string.Join(",", screenFolders);
				string levelsTempDir = null;

				try
				{
					// The order matters: the old output is removed and levels.json is written
					// before the build reads it.
					CleanTenantScreensOutput(sitePath, tenantName);

					levelsTempDir = GenerateLevelsJson(screenBuildDir, tenantName, dbLevels);

					_logger.LogInformation("Running tenant build for '{tenant}' with screens: {screens}", tenantName, screensWithComma);
					// An exception here leaves the loop, so the remaining tenants are not built.
					// The finally block still removes this tenant's Levels folder.
					_nodeJsCompiler.NpmRunBuildForTenant(sitePath, screenBuildDir, tenantName, screensWithComma);
				}
				finally
				{
					try
					{
						// Null when GenerateLevelsJson found no tenant folder and wrote nothing.
						if (levelsTempDir != null)
						{
							Directory.Delete(levelsTempDir, true);
						}
					}
					catch (Exception e)
					{
						_logger.LogWarning(e, "Failed to remove levels directory '{path}'.", levelsTempDir);
					}
				}
			}
		}

		private void CleanTenantScreensOutput(string sitePath, string tenantName)
		{
			// Remove the previous tenant build output first, the builds of several tenants and the plain
			// development folder can share the same output directory.
			string tenantScreensDir = Path.Combine(sitePath, SCREENS_DIR_NAME, tenantName);
			if (!Directory.Exists(tenantScreensDir))
			{
				return;
			}

			_logger.LogInformation("Removing the previous Modern UI tenant output directory '{path}' before the tenant build.", tenantScreensDir);
			try
			{
				_folderHelper.DeleteDirectory(tenantScreensDir);
			}
			catch (Exception e)
			{
				_logger.LogWarning(e, "Failed to remove the tenant output directory '{path}', stale files may remain.", tenantScreensDir);
			}
		}

		private void CopyNpmLogs(string sitePath, DateTime includeStartDt)
		{
			// Only App_Data\logs under the site is searched. A missing folder makes this a silent
			// no-op.
			var npmLogsDir = new DirectoryInfo(Path.Combine(sitePath, "App_Data", "logs"));
			if (!npmLogsDir.Exists)
			{
				return;
			}

			_logger.LogInformation("Copying NPM logs from {srcPath} to {dstPath}", npmLogsDir.FullName, _folderOptions.LogDirectory);
			// Only files whose name contains "-global-" and whose last write is strictly after the
			// start time are copied, so logs from earlier runs are skipped.
			var filesToCopy = npmLogsDir.EnumerateFiles()
				.Where(file => file.Name.Contains("-global-"))
				.Where(file => file.LastWriteTime > includeStartDt);
			foreach (var file in filesToCopy)
			{
				_folderHelper.CopyFileToDirectory(file.FullName, _folderOptions.LogDirectory);
			}
		}

		private Dictionary<string, int> QueryCustomizationLevels(string sitePath)
		{
			// Returns null in three cases: database work disabled, no published project list, or a
			// failed query. Null makes every levels.json entry fall back to
			// UnknownCustomizationLevel.
			if (_databaseConfiguration.SkipDbWork)
			{
				_logger.LogInformation("Database access is not available, levels.json will be generated with the default level.");
				return null;
			}

			try
			{
				var publishedProjectNames = ReadPublishedProjectNames(sitePath);
				if (publishedProjectNames == null)
				{
					// the fallback to a generic query would take the levels of the projects that are not published in this patch too
					_logger.LogWarning("The published customization project list is not available, levels.json will be generated with the default level.");
					return null;
				}

				// Query custom files from ACS info base
				string query = @"
					SELECT co.Name, cp.Level, cp.Name AS ProjectName
					FROM CustObject co
					JOIN CustProject cp ON co.ProjectID = cp.ProjID AND co.CompanyID = cp.CompanyID
					WHERE co.Type = 'PerTenantFile'
					AND COALESCE(co.IsDisabled, 0) = 0";

				var rows = _dbAccessor.Query<dynamic>(query);
				// Case-insensitive keys, so lookups from GenerateLevelsJson match regardless of
				// the casing of the file path.
				var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
				foreach (var row in rows)
				{
					string name = (string)row.Name;
					string projectName = (string)row.ProjectName;
					// A null Level counts as 0, both when stored and when compared with an
					// existing entry.
					int? level = (int?)row.Level;

					// CustObject.Name stores the relative file path with a "PerTenantFile#" prefix.
					// Only the files of the published projects are taken into account, the file
					// levels of the other projects are ignored.
					if (!string.IsNullOrEmpty(name) && name.StartsWith(PerTenantFilePrefix) && publishedProjectNames.Contains(projectName))
					{
						// Backslashes become forward slashes so the keys match the relative paths
						// built in GenerateLevelsJson.
						string relativePath = name.Substring(PerTenantFilePrefix.Length).Replace('\\', '/');
						// when a path appears in more than one project the effective publish takes the maximum level
						if (!result.TryGetValue(relativePath, out int existingLevel) || (level ?? 0) > existingLevel)
						{
							result[relativePath] = level ?? 0;
						}
					}
				}

				_logger.LogInformation("Loaded {count} customization file levels from database.", result.Count);
				return result;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Failed to query customization levels from database, levels.json will be generated with the default level.");
				return null;
			}
		}

		private HashSet<string> ReadPublishedProjectNames(string sitePath)
		{
			// Returns null if the file is missing or cannot be read or parsed, and
			// QueryCustomizationLevels treats null as "no levels at all".
			string publishedInfoFile = Path.Combine(sitePath, "App_Data", "CustomizationPublishedInfo.xml");
			try
			{
				if (!File.Exists(publishedInfoFile))
				{
					_logger.LogInformation("The published customization info file '{path}' was not found.", publishedInfoFile);
					return null;
				}

				// With a null XmlResolver, external entities and DTD references are not resolved
				// while the file loads.
				var documentPub = new XmlDocument() { XmlResolver = null };
				documentPub.Load(publishedInfoFile);
				// A missing project attribute yields an empty set rather than null. Every database
				// row is then filtered out, and all levels fall back to the default.
				string projectAttrPub = documentPub.DocumentElement?.GetAttribute("project") ?? string.Empty;
				// Example: project="ProjA,,projb" gives {ProjA, projb}. Empty entries are dropped,
				// and later lookups ignore case.
				var result = projectAttrPub
					.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
					.ToHashSet(StringComparer.OrdinalIgnoreCase);
				_logger.LogInformation("Found {count} published customization projects: {projects}", result.Count, string.Join(", ", result));
				return result;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Failed to read the published customization info file '{path}'.", publishedInfoFile);
				return null;
			}
		}

		private string GenerateLevelsJson(string screenBuildDir, string tenantName, Dictionary<string, int> dbLevels)
		{
			// Each tenant's levels.json lives next to its sources, inside
			// customizationScreens\<tenant>.
			string screensDir = Path.Combine(screenBuildDir, "src", "customizationScreens", tenantName);
			if (!Directory.Exists(screensDir))
			{
				_logger.LogWarning("Tenant customization directory '{path}' does not exist, skipping levels.json generation.", screensDir);
				return null;
			}

			string screensSubDir = Path.Combine(screensDir, "screens");
			var levels = new Dictionary<string, int>();

			if (Directory.Exists(screensSubDir))
			{
				foreach (var filePath in Directory.EnumerateFiles(screensSubDir, "*.*", SearchOption.AllDirectories))
				{
					// Compute the relative path from the tenant dir with '/' separators
					string relativePath = filePath.Substring(screensDir.Length).TrimStart('\\', '/').Replace('\\', '/');

					int level = (dbLevels != null && dbLevels.TryGetValue(relativePath, out int dbLevel)) ? dbLevel : UnknownCustomizationLevel;

					levels[relativePath] = level;
				}
			}

			string levelsDir = Path.Combine(screensDir, "Levels");
			// The Levels folder is created even when the screens subfolder is missing. In that
			// case the file contains an empty JSON object.
			Directory.CreateDirectory(levelsDir);

			string jsonPath = Path.Combine(levelsDir, "levels.json");
			string jsonContent = JsonConvert.SerializeObject(levels);
			File.WriteAllText(jsonPath, jsonContent);
			foreach (var item in levels.OrderBy(e => e.Key))
			{
				_logger.LogDebug("  levels.json entry: {path} → level {level}", item.Key, item.Value);
			}
			_logger.LogInformation("Generated levels.json for tenant '{tenant}' with {count} entries.", tenantName, levels.Count);

			// The folder is returned, not the file, so RunTenantBuilds can delete the whole Levels
			// folder after the build.
			return levelsDir;
		}
	}
}
