/*
 * Restores a site from a backup archive made during patching. It reads the installed patch.json
 * and picks the backup: either the given ZIP or the highest-ranked ZIP in web.config's backup
 * folder for the deployed version. It unpacks the backup to AppDataPath/tmp and, when the backup
 * has metadata, checks it against the installed patch. The rollback then runs in order: UI files,
 * the database, remaining files copied back into the site, removal of files the patch added, npm
 * rebuilds, UI republish, removal of patch.json when the backup had none, and a history entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Patch.Common;
using PatchTool.CommandLineOptions;
using PatchTool.Configuration;
using PatchTool.FilePatches;
using PatchTool.FilePatches.Patchers;
using PatchTool.SqlServices.DbAccessor;
using JALMEFEN.WebConfig;

namespace PatchTool.Wrappers
{
    internal class ValrirexRollback: ValrirexBaseDB<ValrirexRollbackOption>
    {
        private const string _tmpDir = "tmp";
        private readonly FilePatcher _filePatcher;

        public ValrirexRollback(
        FilePatcher filePatcher,
        ILogger<ValrirexRollback> logger,
        IOptions<ApplicationConfiguration> configuration,
        IDbAccessor dbAccessor) : base(null, configuration, logger, dbAccessor)
        {
            _filePatcher = filePatcher;
        }

        public override int Process(ValrirexRollbackOption options)
        {
            _logger.LogInformation("Starting the rollback.");
            // Taken before any work starts, so the history entry records the full rollback
            // duration from this moment.
            var patchStart = DateTime.UtcNow;

            VerifyZipPath(options.ZipPath);

            var tmpFolderPath = Path.Combine(options.AppDataPath, _tmpDir);
            // Leftover files must go, because ZipFile.ExtractToDirectory throws when a destination
            // file already exists.
            if (Directory.Exists(tmpFolderPath))
            {
                _logger.LogInformation("Delete the temp directory.");
                Directory.Delete(tmpFolderPath, true);
            }

            var patchMetaFile = Path.Combine(options.BinPath, _configuration.MetaFile);
            // A site without patch.json counts as unpatched, and the run returns success rather
            // than an error.
            if (!File.Exists(patchMetaFile))
            {
                _logger.LogWarning("Nothing to roll back. The site has not been patched.");
                return 0;
            }

            var patchInformation = JsonConvert
                .DeserializeObject<PatchInformation>(File.ReadAllText(patchMetaFile))!;
            _logger.LogInformation("Found version: {ver}", patchInformation.DisplayVersion );

            var zipPath = options.ZipPath;
            // web.config supplies both the backup folder used for the automatic search and the
            // deployed version used to match backups and build the history entry.
            var webConfig = new WebConfig(Path.Combine(options.SitePath, "web.config"));
            if (string.IsNullOrEmpty(zipPath))
            {
                _logger.LogInformation("The path to the zip file was not provided");
                if (string.IsNullOrEmpty(webConfig?.BackupFolder) || !Directory.Exists(webConfig.BackupFolder))
                {
                    _logger.LogError("Failed to find the backup directory.");
                    return 1;
                }

                // The method's return value is ignored here; the extracted version is only logged.
                TryExtractPatchVersion(patchInformation, out var currentVersion);
                _logger.LogInformation("Current patch version: {br}.", currentVersion);
                // Only ZIP files directly in the backup folder are candidates; subfolders are not
                // searched.
                var zipFiles = Directory.GetFiles(webConfig.BackupFolder, "*.zip", SearchOption.TopDirectoryOnly);

                // Find the most recent (highest-numbered) backup whose version matches the currently deployed build.
                zipPath = GetLatestBackupZip(zipFiles, webConfig!.Version);
                if (string.IsNullOrEmpty(zipPath))
                {
                    _logger.LogError("The backup file could not be found.");
                    return 1;
                }
                _logger.LogInformation("The following backup file will be restored: {br}.", zipPath);
            }

            _logger.LogInformation("Extract the backup archive to {br}.", tmpFolderPath);
            ZipFile.ExtractToDirectory(zipPath, tmpFolderPath);
            _logger.LogInformation("Verifying the patch information.");
            var updateJsonPath = Path.Combine(tmpFolderPath, _configuration.MetaFile);
            PatchInformation? metaJsonPatch = null;

            // A backup without a meta file skips the version check, and metaJsonPatch stays null
            // for the history step.
            if (File.Exists(updateJsonPath))
            {
                metaJsonPatch = JsonConvert
                    .DeserializeObject<PatchInformation>(File.ReadAllText(updateJsonPath))!;
                // This is a substring test, not an equality test: a DisplayVersion of
                // "25.100.0004-1" passes when CompatibleVersion is "25.100.0004".
                if (!metaJsonPatch.DisplayVersion.Contains(patchInformation.CompatibleVersion))
                {
                    _logger.LogError(
                        "The ZIP archive with patch rollback files has an invalid version ({br}). The rollback has been aborted.",
                        metaJsonPatch.DisplayVersion.Split(' ')[0]);
                    return 1;
                }
                _logger.LogInformation("Rollback to version: {ver}", metaJsonPatch.DisplayVersion);
            }

            // The full recursive list feeds both the SQL script lookup and the file-restore loop.
            var files = Directory.GetFiles(tmpFolderPath, "*", SearchOption.AllDirectories);

            // The first file with an exactly matching name at any depth is used; the database
            // rollback runs only if both scripts are found.
            var patchSqlFile = files.FirstOrDefault(f => Path.GetFileName(f).Equals(SqlFilePatcher.PatchSqlFileName));
            var rollbackSqlFile =
                files.FirstOrDefault(f => Path.GetFileName(f).Equals(SqlFilePatcher.RollbackSqlFileName));

            // Checked once, and the same answer later decides whether the UI is republished.
            var uiContainedPatch = _filePatcher.FolderContainsUiPatch(tmpFolderPath);

            //Start the frontend rollback prior to patching the SQL if UI was included within the Patch
            if (uiContainedPatch)
            {
                _logger.LogInformation(
                    "Rolling back the UI files from the following patch folder: '{folder}'.",
                    tmpFolderPath);
                _filePatcher.PatchFrontend(options.SitePath, tmpFolderPath);
            }
            else
                _logger.LogInformation(
                    "Skipping the frontend rollback because the Modern UI was not patched during the patching.");

            if (!string.IsNullOrEmpty(patchSqlFile) && !string.IsNullOrEmpty(rollbackSqlFile))
            {
                if (options.PatchInstaller)
                    _logger.LogInformation("Skipping the rollback of the database because the patching of the Valrirex ERP Configuration wizard is in progress.");
                else
                    _filePatcher.RollbackSql(patchSqlFile, rollbackSqlFile, true);
            }
            else
            {
                _logger.LogInformation(
                    "Skipping the database rollback because the database was not patched during the patching.");
            }

            //Roll back the rest of the changes after Database is processed
            var metaRollBackRequired = true;

            // JS-package projects whose bin/ assets need an npm rebuild after rollback.
            var npmProjectFilesToRollback
                = new HashSet<string>();

            foreach (var file in files)
            {
                // The length plus one also strips the separator. For example, with tmp
                // "C:\App\tmp", the file "C:\App\tmp\bin\a.dll" becomes "bin\a.dll".
                var relativePath = file.Substring(tmpFolderPath.Length + 1);
                // UI and UI-generated files were already handled by PatchFrontend, and
                // new_files.txt is never copied into the site.
                if (_filePatcher.IsUiFile(relativePath) || _filePatcher.IsUiGeneratedFile(relativePath) ||
                    file.EndsWith("new_files.txt"))
                    continue;

                var fileName = Path.GetFileName(file);
                _logger.LogInformation("Processing the following rollback file: {br}", fileName);
                switch (fileName)
                {
                    // The patch and rollback scripts only served the database rollback above;
                    // they are never copied into the site.
                    case var _ when fileName.EndsWith(SqlFilePatcher.PatchSqlFileName) || fileName.EndsWith(SqlFilePatcher.RollbackSqlFileName):
                        continue;
                    // The meta file is matched by name at any depth and copied over the bin
                    // folder's patch.json instead of into the site path.
                    case var _ when fileName.Equals(_configuration.MetaFile):
                        _logger.LogInformation(
                            "Executing a rollback on the path:\n{PatchMeta}\nusing the following backup file:\n{BackupFilePath}",
                            patchMetaFile,
                            file);
                        File.Copy(file, patchMetaFile, true);
                        metaRollBackRequired = false;
                        continue;
                    default:
                        var filePath = file.Substring(tmpFolderPath.Length + 1);

                        // In installer mode SitePath points at Files, so a path starting with a
                        // configured installer folder is resolved one level up. For example,
                        // "Bin\x.dll" with folder "Bin" becomes "..\Bin\x.dll". The match is a
                        // plain case-sensitive prefix test.
                        if (options.PatchInstaller && _configuration.PatchInstallerFolders.Any(f=>filePath.StartsWith(f)))
                        {
                            filePath = Path.Combine("..", filePath);
                        }

                        // Collected so each affected project is rebuilt once, after all files are
                        // back in place.
                        if (_filePatcher.IsKnownNpmProjectFile(filePath))
                            npmProjectFilesToRollback.Add(filePath);

                        var targetFilePath
                            = Path.Combine(options.SitePath, filePath);

                        _logger.LogInformation(
                            "Executing a rollback on the path:\n{PatchedFilePath}\nusing the following backup file:\n{BackupFilePath}",
                            targetFilePath,
                            file);
                        // Overwrites the site file; File.Copy throws if the target directory does
                        // not exist.
                        File.Copy(file, targetFilePath, true);
                        break;
                }
            }

            // Delete new files that were added by the patch instead of being overwritten
            _filePatcher.RollbackNewFiles(tmpFolderPath, options.SitePath);

            // Re-generate any JS-package projects that had their manifest
            // restored above, so their bin/ folders match the restored manifests.
            if (npmProjectFilesToRollback.Any())
                _filePatcher.PatchNpm(options.SitePath, npmProjectFilesToRollback);

            // Now that the files have been restored, republish the UI.
            if (uiContainedPatch)
            {
                _logger.LogInformation("Republishing the Modern UI against the restored files.");
                // Runs after all restore steps, so the republished UI reflects the restored files.
                _filePatcher.RepublishUICustomization(options.SitePath);
            }

            // Remove metadata
            if (metaRollBackRequired)
            {
                _logger.LogInformation("Remove the following file: {br}.", _configuration.MetaFile);
                // Removing patch.json marks the site as unpatched, because the backup had no meta
                // file to restore.
                File.Delete(patchMetaFile);
            }

            // Remove the backup archive if it was located automatically
            if (string.IsNullOrEmpty(options.ZipPath))
            {
                // Only an archive found automatically is deleted; a ZIP supplied on the command
                // line is kept.
                _logger.LogInformation("Delete the backup archive.");
                File.Delete(zipPath);
            }

            // In installer mode no patch history is written.
            if (!options.PatchInstaller)
            {
                var (patchVersion, newPatchVersion) = GenerateVersionInfo(metaJsonPatch, patchInformation, webConfig!.Version);

                var (patchVersionFrom, patchVersionTo) = GenerateOemVersionInfo(metaJsonPatch, patchInformation);

                // An OEM entry is written only for OEM patches where both OEM versions could be
                // derived; otherwise the generic entry gets null OEM fields.
                if (patchInformation.IsOemPatch && patchVersionTo != null && patchVersionFrom != null)
                    UpdatePatchHistory(newPatchVersion, patchVersion, patchStart, "Uninstall patch", patchInformation.OemComponentName, patchVersionTo, patchVersionFrom, false);
                else
                    UpdatePatchHistory(newPatchVersion, patchVersion, patchStart, "Uninstall patch", null, null, null, false);
            }

            _logger.LogInformation("Rollback completed.");
            return 0;
        }

        // Backup archives are named after a version followed by a numeric postfix or "origin"
        // (e.g. "25.100.0004-0.zip" or "25.100.0004-origin.zip"). Among the backups of the given
        // version, the one with the highest postfix is selected; "origin" ranks lowest.
        private static readonly Regex _backupFileRx = new Regex(
            @"(?<version>[\d\.]{11,})[_-]P?(?<postfix>\d+|origin)\.zip$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Trace with version "25.100.0004": "25.100.0004-origin.zip" ranks 0, "25.100.0004-2.zip"
        /// ranks 2, "25.100.0004_P7.zip" ranks 7, and "25.200.0001-9.zip" is skipped for the wrong
        /// version, so the _P7 file wins. The method returns null when no file matches.
        /// </summary>
        public string? GetLatestBackupZip(IEnumerable<string> backupFiles, string version)
        {
            string? best = null;
            // Starting at int.MinValue lets even an "origin" backup, ranked 0, become the best
            // candidate.
            int bestRank = int.MinValue;

            var candidates = new List<string>();
            _logger.LogDebug("All available backup files: {files}", backupFiles.Select(f => Path.GetFileName(f)));

            foreach (var file in backupFiles)
            {
                var fileName = Path.GetFileName(file);
                var match = _backupFileRx.Match(fileName);

                if (!match.Success)
                {
                    _logger?.LogDebug("Skipped (unrecognised file name format): {file}", fileName);
                    continue;
                }

                // The version text must equal the deployed version exactly, using an ordinal
                // comparison.
                if (match.Groups["version"].Value != version)
                {
                    _logger?.LogDebug("Skipped (wrong version): {file}", fileName);
                    continue;
                }

                var postfix = match.Groups["postfix"].Value;
                int rank;
                if (string.Equals(postfix, "origin", StringComparison.OrdinalIgnoreCase))
                {
                    rank = 0;
                }
                else if (int.TryParse(postfix, out var parsed))
                {
                    rank = parsed;
                }
                else
                {
                    _logger?.LogDebug("Skipped (unrecognised postfix): {file}", fileName);
                    continue;
                }

                candidates.Add($"  rank={rank,-4} {fileName}");

                // The comparison is strictly greater-than, so on equal ranks the file enumerated
                // first is kept.
                if (rank > bestRank)
                {
                    bestRank = rank;
                    best = file;
                }
            }

            if (candidates.Count > 0)
                _logger?.LogDebug("Ranked candidates (highest rank wins):{newLine}{candidates}", Environment.NewLine, string.Join(Environment.NewLine, candidates));

            // This is null when no file matched the format, the version and the postfix rules.
            return best;
        }
    }
}
