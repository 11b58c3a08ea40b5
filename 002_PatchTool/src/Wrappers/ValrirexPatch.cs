/*
 * Applies a downloaded or locally supplied cumulative patch to an installed site, and restores the
 * previous state if any step fails. Process reads the installed build from PX.Data.dll and the
 * current patch meta file. It then gets the patch files either from the server through
 * FetchAndDownloadPatchedFiles or from a ZIP archive, and checks the version, database provider
 * and signature. BackupFiles then writes a rollback archive, and only after that are the frontend,
 * SQL, sources and individual files patched. If patching throws, the catch block rebuilds files,
 * database, npm packages and the Modern UI from that archive; on success the new meta file is
 * copied into the bin folder, where the next run reads it as the current patch.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Patch.Common;
using PatchTool.CommandLineOptions;
using PatchTool.Configuration;
using PatchTool.FilePatches;
using PatchTool.FilePatches.Patchers;
using PatchTool.Services.Interfaces;
using PatchTool.SqlServices.DbAccessor;
using JALMEFEN.WebConfig;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

namespace PatchTool.Wrappers
{
    /// <summary>
    /// Patch command wrapper; the base class supplies the patch service, configuration, logger,
    /// database accessor and helpers such as GetFilePath, GetVersion and CheckPatchAvailability.
    /// </summary>
    internal class ValrirexPatch : ValrirexBaseDB<ValrirexPatchOptions>
    {
        /// <summary>
        /// Name of the working folder under AppDataPath, where every archive is extracted; it is
        /// deleted on success and on rollback.
        /// </summary>
        private const string _tmpDir = "tmp";
        private readonly FilePatcher _filePatcher;
        private readonly ISignService _signService;
        private readonly IPdbService _pdbService;
        private readonly ICacheService _cacheService;
        private readonly DatabaseConfiguration _databaseConfiguration;
        /// <summary>
        /// Provider string that IsPgSqlProvider compares, ignoring case, against the configured
        /// database provider.
        /// </summary>
        private const string PgSqlProvider = "PX.PgSql.PgSqlDatabaseProvider, PX.PgSql";
        /// <summary>
        /// Lower bound used by IsVersionBelow2026R2; builds that parse below 26.200 cannot take a
        /// database patch on the PgSql provider.
        /// </summary>
        private static readonly Version _firstVersion2026R2 = new Version(26, 200);
        /// <summary>
        /// Set only on the server path, by comparing patch numbers; for a local archive it stays
        /// false, so every listed file is applied.
        /// </summary>
        private bool _successivePatch = false;

        /// <summary>
        /// Installed build read from PX.Data.dll in Process; FetchAndDownloadPatchedFiles builds
        /// its URLs from it, so it must be set first.
        /// </summary>
        public static string Version { get; set; }

        // Information about patching: files, build version, etc.
        private PatchInformation _patchInformation { get; set; }

        /// <summary>
        /// Stores the injected services; the database configuration is read once here, through its
        /// Value.
        /// </summary>
        public ValrirexPatch(FilePatcher filePatcher, ISignService signService, IPatchService patchService, IPdbService pdbService,
            IOptions<ApplicationConfiguration> configuration, ILogger<ValrirexPatch> logger, IDbAccessor dbAccessor, ICacheService cacheService,
            IOptions<DatabaseConfiguration> databaseConfiguration) : base(patchService, configuration, logger, dbAccessor)
        {
            _filePatcher = filePatcher;
            _signService = signService;
            _pdbService = pdbService;
            _cacheService = cacheService;
            _databaseConfiguration = databaseConfiguration.Value;
        }
        /// <summary>
        /// Runs the whole patch and returns 0 on success or when there is nothing to apply, and 1
        /// on any validation, backup or patching failure.
        /// </summary>
        public override int Process(ValrirexPatchOptions options)
        {
            _logger.LogInformation("Verifying the Valrirex ERP version.");

            //Validate parameters
            VerifyZipPath(options.ZipPath);

            // The build number is read from this assembly, so a bin path without it stops the run
            // early with exit code 1.
            var valrirexDllPath = Path.Combine(options.BinPath, "PX.Data.dll");
            var tmpOutput = Path.Combine(options.AppDataPath, _tmpDir);

            // Removing a leftover folder first also keeps ZipFile.ExtractToDirectory from failing
            // on files that already exist there.
            if (Directory.Exists(tmpOutput))
            { //This folder should be empty at the beginning and will be deleted during the cleanup
                Directory.Delete(tmpOutput, true);
            }
            // Passed to GetFilePath while patching, so destinations are resolved against the
            // extracted folder.
            var outputDirectories = new[] { tmpOutput };

            if (!File.Exists(valrirexDllPath))
            {
                _logger.LogError("Invalid directory with the Valrirex ERP binary files: " + options.BinPath);
                return 1;
            }

            // Stored in the static Version, which later checks use against the patch meta file and
            // the PgSql version gate.
            Version = GetVersion(valrirexDllPath);

            // The meta file in the bin folder records the last applied patch; it is missing on an
            // instance that has never been patched.
            var patchMetaFilePath = Path.Combine(options.BinPath, _configuration.MetaFile);

            PatchInformation currentPatch = null;
            if (!File.Exists(patchMetaFilePath))
            {
                _logger.LogInformation("Found version: {ver}", Version);
            }
            else
            {
                currentPatch = JsonConvert.DeserializeObject<PatchInformation>(File.ReadAllText(patchMetaFilePath));
                _logger.LogInformation("Found version: {ver}", currentPatch.DisplayVersion);
            }
            var patchedFiles = new List<PatchFileBase>();
            // Without a local archive path, the patch is found and downloaded from the server;
            // otherwise the given archive is extracted directly.
            if (string.IsNullOrEmpty(options.PatchArchivePath))
            {
                // NotFound means the server has nothing to offer, either because the latest patch
                // is already installed or because none exists; both end with exit code 0.
                var (nextVersion, patchStatus, patchChecksum) = CheckPatchAvailability(Version, currentPatch?.DisplayVersion);
                if (patchStatus == HttpStatusCode.NotFound)
                {
                    if (nextVersion.Contains("Already installed latest patch"))
                    {
                        _logger.LogWarning("The patch with the {0} version has already been applied.", currentPatch?.DisplayVersion);
                        return 0;
                    }
                    _logger.LogWarning("No patch data has been found.");
                    return 0;
                }

                if (currentPatch != null)
                {
                    // Strips the compatible version and dashes from the next version to leave its
                    // patch number; for instance, "24.105-42" with compatible version "24.105"
                    // gives 42. A current PatchNumber of "4.1" becomes 41, and 41 + 1 = 42 marks
                    // the patch as successive.
                    var nextPatchNumber = int.Parse(nextVersion.Replace(currentPatch.CompatibleVersion, "").Replace("-", "").Trim());
                    _successivePatch = int.Parse(currentPatch.PatchNumber.Replace(".", "")) + 1 == nextPatchNumber;
                    if (_successivePatch)
                    {
                        _logger.LogInformation("Successive patch detected ({CurrentVersion} -> {NewVersion}). Files that have not changed since the last patch will be skipped.", currentPatch.DisplayVersion, nextVersion);
                    }
                    else
                    {
                        _logger.LogInformation("Non-successive patch detected ({CurrentVersion} -> {NewVersion}). All files from the cumulative patch will be applied.", currentPatch.DisplayVersion, nextVersion);
                    }
                }
                else
                {
                    _logger.LogInformation("The instance has not been patched before. All files from the cumulative patch will be applied.");
                }

                // The archive's checksum from CheckPatchAvailability is passed along with the
                // installed and next versions.
                _cacheService.FetchPatchArchive(options, Version, nextVersion, patchChecksum);

                try
                {
                    _logger.LogInformation("Requesting patch information from the following server: {url}", _configuration.BaseUrl);
                    // Returns the patch file list, or an empty list when the server answers
                    // NoContent; any other failure is logged and ends the run with exit code 1.
                    patchedFiles = FetchAndDownloadPatchedFiles(options, tmpOutput);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    return 1;
                }
            }
            else
            {
                _logger.LogInformation("Using the following ZIP patch file for patching: {PatchArchive}.", options.PatchArchivePath);
                _logger.LogInformation("The patch is being applied from a file archive. It is treated as non-successive, and all files from the cumulative patch will be applied.");
                // A local archive yields no file list here; the list is built from its meta file
                // further down.
                ZipFile.ExtractToDirectory(options.PatchArchivePath, tmpOutput);
            }

            // The outer package must contain the meta file, which names the inner archive and
            // lists the patched files.
            var patchMetaPath = Path.Combine(tmpOutput, _configuration.MetaFile);
            if (!File.Exists(patchMetaPath))
            {
                // A server download that returned no files is a normal "nothing to do" case; a
                // missing meta file in any other case is an error.
                if (string.IsNullOrEmpty(options.PatchArchivePath) && !patchedFiles.Any())
                {
                    _logger.LogWarning("No patches are available for download");
                    return 0;
                }
                _logger.LogError("The patch meta file has not been found at the following location: {PatchMetaPath}", patchMetaPath);
                return 1;
            }

            _logger.LogInformation("Verifying the patch information.");
            _patchInformation = JsonConvert.DeserializeObject<PatchInformation>(File.ReadAllText(patchMetaPath));
            // The patch's display version must contain the installed build string, so a patch
            // built for another build is rejected.
            if (!_patchInformation.DisplayVersion.Contains(Version))
            {
                _logger.LogError("The ZIP archive with patch files has an invalid version ({br}). The update has been aborted.", _patchInformation.DisplayVersion);
                return 1;
            }

            // Blocks a database patch on the PgSql provider for builds that parse below 26.200;
            // the installer mode and patches without SQL are not affected.
            if (_patchInformation.HasDatabasePatch &&
                !options.PatchInstaller &&
                IsPgSqlProvider(_databaseConfiguration.DatabaseProvider) &&
                IsVersionBelow2026R2(Version))
            {
                _logger.LogError("Patching instances with PostgreSQL is not supported for Build {Version}. PostgreSQL is supported for production use starting in Version 2026 R2.", Version);
                return 1;
            }

            if (_patchInformation.IsOemPatch)
            {
                _logger.LogInformation("The patch detected for the {OemComponentName} OEM component", _patchInformation.OemComponentName);
            }

            _cacheService.StorePatchArchive(options, _patchInformation, tmpOutput);

            // With no current patch there is nothing to compare, so any valid patch is accepted.
            if (currentPatch != null)
            {
                // Compare current version and patch file version to verify if the patch should be applied
                if (!TryExtractPatchVersion(currentPatch, out int currentMajorVersion) || 
                    !TryExtractPatchVersion(_patchInformation, out int patchMajorVersion))
                {
                    _logger.LogError("Invalid patch display information");
                    return 1;
                }

                // A patch number equal to or lower than the installed one counts as already
                // applied. The exception is an OEM patch at the same number: it goes on, and the
                // flag it sets later skips SQL patching, SQL backup and SQL rollback.
                if (currentMajorVersion >= patchMajorVersion)
                {
                    if (_patchInformation.IsOemPatch && currentMajorVersion == patchMajorVersion)
                    {
                        _logger.LogWarning("Skipping validation of already applied existing patch during OEM patching.");
                        options.OemPatchingExistingPatchAlreadyApplied = true;
                    }
                    else
                    {
                        _logger.LogWarning("The patch with the {0} version has already been applied.", _patchInformation.DisplayVersion);
                        return 0;
                    }
                }
            }

            // The inner archive holds the actual patched files; its signature file has the same
            // name with the signature extension.
            var zipFilePath = Path.Combine(tmpOutput, _patchInformation.ArchiveName);
            var signFilePath = Path.ChangeExtension(zipFilePath, SignServiceConfiguration.SignatureFileExtension);

            if (options.SkipSignatureVerification)
            {
                _logger.LogWarning("Signature verification is being skipped as requested.");
            }
            else
            {
                // Check if the signature file exists; otherwise, stop the process
                _logger.LogInformation("Checking the signature file.");
                if (!File.Exists(signFilePath))
                {
                    _logger.LogError("The " + signFilePath + " signature file cannot be found.");
                    return 1;
                }

                _logger.LogInformation("Verifying the signature.");
                // The signature check is given the application assembly together with the archive
                // and signature paths.
                if (!_signService.VerifyCodeSign(valrirexDllPath, zipFilePath, signFilePath))
                {
                    _logger.LogError("The ZIP archive with patch files has an invalid signature. The update operation has been aborted.");
                    return 1;
                }
            }

            // Extract the zip archive containing the patched files to the temporary directory
            _logger.LogInformation("Extracting the zip archive with patched files.");
            // Extracts into the same working folder that already holds the outer package contents.
            ZipFile.ExtractToDirectory(zipFilePath, tmpOutput);

            // Builds the file list for a local archive from the meta file. When the patch has a
            // database part, the patch SQL file is left out because it is run separately, and
            // installer folders are left out unless the installer mode is running.
            if (!string.IsNullOrEmpty(options.PatchArchivePath) && !patchedFiles.Any())
            {
                foreach (var file in _patchInformation.Files)
                {
                    if (!_patchInformation.HasDatabasePatch || !file.Name.EndsWith(SqlFilePatcher.PatchSqlFileName))
                    {
                        if (!options.PatchInstaller && _configuration.PatchInstallerFolders.Any(f => file.RelativePath.StartsWith(f)))
                        {
                            _logger.LogWarning("The {fileName} file has been skipped because the patchInstaller command is not being executed.", file.RelativePath);
                        }
                        else
                        {
                            var existingEntry = new PatchFileBase
                            {
                                Name = file.Name,
                                RelativePath = file.RelativePath,
                                HasChangedSinceLastPatch = file.HasChangedSinceLastPatch
                            };
                            patchedFiles.Add(existingEntry);
                        }
                    }
                }
            }
            // Returns 0 when there is neither a file nor a database change to apply.
            if (!patchedFiles.Any() && !_patchInformation.HasDatabasePatch)
            {
                _logger.LogWarning("No patch data has been found.");
                return 0;
            }

            // Debug symbols patch (must be checked before patching for our build to overwrite it)
            if (options.SkipPdbUpdate)
            {
                _logger.LogWarning("Debug symbol update is being skipped as requested.");
            }
            else
            {
                // Debug symbols are downloaded only when the site already has them; they join
                // patchedFiles, so they are backed up and patched like any other file.
                if (_pdbService.IsPdbInstalled(options.BinPath))
                {
                    var pdbFiles = _pdbService.DownloadAndExtractPdbArchive(_patchInformation.DisplayVersion, tmpOutput).Result;
                    foreach (var file in pdbFiles)
                    {
                        patchedFiles.Add(file);
                    }
                }
            }

            // Collects the UI files that will really be applied, leaving out unchanged ones in a
            // successive patch. A non-empty set turns on the UI folder backup, the frontend patch,
            // the tenant screen rebuild and the UI restore during rollback.
            var uiUpdatedFiles = new HashSet<string>();
            foreach (var file in patchedFiles)
            {
                if (_successivePatch && !file.HasChangedSinceLastPatch)
                {
                    continue;
                }

                if (_filePatcher.IsUiFile(file.RelativePath))
                {
                    uiUpdatedFiles.Add(file.RelativePath);
                }
            }

            // Creating a backup for a rollback is essential before making any changes on the site
            string backupFilePath;
            try
            {
                // By default every patched file and every UI folder is backed up; with no UI
                // changes, UI files and folders are left out to keep the archive smaller.
                var filesToBackUp = patchedFiles;
                var patchedFoldersToBackup = FrontendPatcher.UI_BACKUP_DIR_NAMES;

                if (!uiUpdatedFiles.Any())
                {
                    _logger.LogInformation("Skipping the backup of the {ScreensFolder} folder and the Modern UI source files because the Modern UI will not be patched.", "Scripts\\Screens");
                    filesToBackUp = patchedFiles.Where(f => !_filePatcher.IsUiFile(f.RelativePath)).ToList();
                    patchedFoldersToBackup = Array.Empty<string>();
                }

                // backupFilePath is always assigned when this block succeeds, and the rollback in
                // the catch block below depends on it.
                backupFilePath = BackupFiles(options, filesToBackUp, patchedFoldersToBackup, tmpOutput);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create a backup file");
                return 1;
            }

            // Apply patching to files, SQL and source code
            string tempBackupForNpm = null;
            try
            {
                _logger.LogInformation("Starting patching of files.");
                var startTime = DateTime.UtcNow;
                // Assemblies are patched first and the remaining files after them, each group
                // sorted by name.
                var patchedDllFiles = patchedFiles.Where(f => _dllExtensions.Contains(f.Extension.ToLowerInvariant())).OrderBy(f => f.Name).ToArray();
                var otherPatchedFiles = patchedFiles.Except(patchedDllFiles).OrderBy(f => f.Name).ToArray();

                if (uiUpdatedFiles.Any())
                {
                    _logger.LogInformation("Patching the Modern UI files because the following UI files have changed since the last patch: {UiFiles}", string.Join(", ", uiUpdatedFiles));
                    // Replaces the frontend from the extracted folder before the per-file loop,
                    // which therefore skips UI files.
                    _filePatcher.PatchFrontend(options.SitePath, tmpOutput);
                }
                else
                {
                    _logger.LogInformation("Skipping the Modern UI patching because no UI files have changed since the last patch.");
                }

                // SQL runs only in normal mode and only when this OEM run has not found the base
                // patch already applied.
                if (_patchInformation.HasDatabasePatch)
                {
                    if (options.PatchInstaller)
                    {
                        _logger.LogInformation("Default SQL patching of the database has been skipped because the patchInstaller command is executed.");
                    }
                    else if (options.OemPatchingExistingPatchAlreadyApplied)
                    {
                        _logger.LogInformation("Default SQL patching of the database has been skipped because the patch has already been applied.");
                    }
                    else
                    {
                        var patchSqlFilePath = Path.Combine(tmpOutput, "sql", SqlFilePatcher.PatchSqlFileName);
                        _logger.LogInformation("Patching the database with the following patch file: {PatchFile}", patchSqlFilePath);
                        // The patch SQL file is taken from the sql subfolder of the extracted
                        // archive, and the backup stores the same folder.
                        _filePatcher.PatchSql(patchSqlFilePath);
                    }
                }
                if (_patchInformation.HasSourceFiles)
                {
                    _logger.LogInformation("Patching the sources with the following patch folder: {PatchFile}", tmpOutput);
                    _filePatcher.PatchSources(options.SitePath, tmpOutput);
                }

                // These sets gather relative paths that need a follow-up step after all files are
                // copied: customization republishing and npm patching.
                var customizationFilesUpdated = new HashSet<string>();
                var npmFilesUpdated = new HashSet<string>();

                //  Because patching the assemblies seems to be the time consuming process better do it in alphabetic order to.
                foreach (var file in patchedDllFiles.Concat(otherPatchedFiles))
                {
                    // In a successive patch, files unchanged since the last patch are skipped; the
                    // meta flag decides this per file.
                    if (_successivePatch && !file.HasChangedSinceLastPatch)
                    {
                        _logger.LogInformation("Skipping the {0} file because it has not changed since the last patch.", file.Name);
                        continue;
                    }

                    // Finds the extracted copy by file name anywhere under the working folder and
                    // uses the first match; a file that is missing stops patching and starts the
                    // rollback.
                    var patchFilePath = Directory.GetFiles(tmpOutput, file.Name, SearchOption.AllDirectories).FirstOrDefault();

                    if (patchFilePath == null)
                    {
                        throw new Exception(string.Format("The {0} patched file could not be found in the {1} output directory.", file, tmpOutput));
                    }

                    // UI files were already handled by PatchFrontend, since any UI file reaching
                    // this point is also in uiUpdatedFiles.
                    if (_filePatcher.IsUiFile(file.RelativePath))
                    {
                        continue;
                    }

                    // A single patched file can map to several destinations, and each one is
                    // patched from the same extracted copy.
                    var destPaths = GetFilePath(options, _configuration.FileExtensions.ToDictionary(kp => kp.Key, kp => kp.Value.ApplyPatchToLocation), file, outputDirectories, true);
                    // The base copy comes from the BaseFiles folder of the extracted patch, or is
                    // null when that folder or file is missing.
                    var originalFilePath = GetCommonAncestorFilePath(tmpOutput, file.Name);
                    foreach (var destPath in destPaths)
                    {
                        // Destinations under a CstPublished path mark published customization
                        // files, which RunAspxUpdate handles after the loop.
                        if (destPath.Contains("CstPublished"))
                        {
                            customizationFilesUpdated.Add(file.RelativePath);
                        }

                        if (_filePatcher.IsKnownNpmProjectFile(file.RelativePath))
                        {
                            npmFilesUpdated.Add(file.RelativePath);
                        }

                        _logger.LogInformation("Patching the file: {SourceFile}...\nPatch: {PatchFile}", destPath, patchFilePath);
                        _filePatcher.PatchFile(destPath, originalFilePath, patchFilePath, options.PatchInstaller);
                    }
                }

                if (customizationFilesUpdated.Any())
                {
                    var customizationPublishedDocPath = Path.Combine(options.AppDataPath, "CustomizationPublishedDoc.zip");
                    _filePatcher.RunAspxUpdate(options.SitePath, customizationPublishedDocPath, customizationFilesUpdated);
                }

                if (npmFilesUpdated.Any())
                {
                    // The npm state is saved before patching; the returned folder is restored on
                    // rollback and deleted after a successful run.
                    tempBackupForNpm = _filePatcher.BackupNpm(options.SitePath, npmFilesUpdated);
                    _filePatcher.PatchNpm(options.SitePath, npmFilesUpdated);
                }

                if (uiUpdatedFiles.Any())
                {
                    _logger.LogInformation("Rebuilding the Modern UI tenant screens.");
                    _filePatcher.RepublishUICustomization(options.SitePath);
                }

                // Patch history is not recorded in installer mode. OEM details are recorded only
                // when both the component name and its version could be produced.
                if (!options.PatchInstaller)
                {
                    var (currentDisplayVersion, displayVersion) = GenerateVersionInfo(currentPatch, _patchInformation, Version);
                    var (componentName, componentVersion) = GenerateOemVersionInfo(currentPatch, _patchInformation);
                    if (_patchInformation.IsOemPatch && componentName != null && componentVersion != null)
                    {
                       UpdatePatchHistory(currentDisplayVersion, displayVersion, startTime, "Apply patch", _patchInformation.OemComponentName, componentName, componentVersion, options.OemPatchingExistingPatchAlreadyApplied);
                    }
                    else
                    {
                       UpdatePatchHistory(currentDisplayVersion, displayVersion, startTime, "Apply patch", null, null, null, false);
                    }
                }

                _logger.LogInformation("Patching complete.");

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                _logger.LogInformation("Applying the rollback due to an exception...");

                // The backup archive is extracted into a rollback subfolder of the working folder,
                // which is deleted at the end of the rollback.
                var backupExtractedPath = Path.Combine(tmpOutput, "rollback");
                using (var archive = ZipFile.Open(backupFilePath, ZipArchiveMode.Read))
                {
                    _logger.LogInformation("Extracting the {ZipPath} backup archive into the following directory: {Directory}.", backupFilePath, backupExtractedPath);
                    archive.ExtractToDirectory(backupExtractedPath);
                }
                var backupExtractedFiles = Directory.GetFiles(backupExtractedPath, "*", SearchOption.AllDirectories);

                // The SQL rollback needs the patch SQL file from the backup, which BackupFiles
                // stores only for database patches outside the OEM already-applied case.
                if (_patchInformation.HasDatabasePatch)
                {
                    var patchSqlFile = backupExtractedFiles.FirstOrDefault(f => Path.GetFileName(f).Equals(SqlFilePatcher.PatchSqlFileName));
                    var rollbackSqlFile = backupExtractedFiles.FirstOrDefault(f => Path.GetFileName(f).Equals(SqlFilePatcher.RollbackSqlFileName));

                    if (!string.IsNullOrEmpty(patchSqlFile))
                    {
                        if (options.PatchInstaller)
                        {
                            _logger.LogInformation("Skipping the rollback of the database because the patching of the Valrirex ERP Configuration wizard is in progress.");
                        }
                        else if (options.OemPatchingExistingPatchAlreadyApplied)
                        {
                            _logger.LogInformation("Skipping the rollback of the database because the existing patch has already been applied during OEM patch");
                        }
                        else
                        {
                            // The rollback SQL file may be null if the backup did not contain one.
                            _filePatcher.RollbackSql(patchSqlFile, rollbackSqlFile, false);
                        }
                    }
                    else
                    {
                        _logger.LogError("The SQL database has not been rolled back. The patch SQL file has not been found at the following location: {SqlPatchFilePath}", patchSqlFile);
                    }

                }
                else
                {
                    _logger.LogInformation("Skipping the database rollback because the database was not patched during the patching.");
                }

                // Rollback files
                foreach (var rollbackFile in backupExtractedFiles)
                {
                    // Removes the extracted folder prefix and its separator, so the remaining
                    // relative path mirrors the path stored in the archive.
                    var relativeFilePath = rollbackFile.Substring(backupExtractedPath.Length + 1);

                    // UI files and generated UI files are restored by the frontend step below, and
                    // new_files.txt is passed to RollbackNewFiles as part of the extracted folder.
                    if (_filePatcher.IsUiFile(relativeFilePath) ||
                        _filePatcher.IsUiGeneratedFile(relativeFilePath) ||
                        rollbackFile.EndsWith("new_files.txt"))
                    {
                        continue;
                    }

                    var fileName = Path.GetFileName(rollbackFile);
                    _logger.LogInformation("Processing the following rollback file: {br}", fileName);
                    switch (fileName)
                    {
                        // SQL files were already used by the database rollback, and the meta file
                        // goes back to the bin folder rather than to the site path.
                        case var _ when fileName.EndsWith(SqlFilePatcher.PatchSqlFileName) || fileName.EndsWith(SqlFilePatcher.RollbackSqlFileName):
                            continue;
                        case var _ when fileName.Equals(_configuration.MetaFile):
                            var patchMetaFile = Path.Combine(options.BinPath, _configuration.MetaFile);
                            _logger.LogInformation("Executing a rollback on the path:\n{PatchMeta}\nusing the following backup file:\n{BackupFilePath}", patchMetaFile, rollbackFile);
                            File.Copy(rollbackFile, patchMetaFile, true);
                            continue;
                    }

                    var filePath = rollbackFile.Substring(backupExtractedPath.Length + 1);
                    // BackupFiles drops the leading ".." from installer folder entries; it is
                    // added back here so these files return beside the site folder.
                    if (options.PatchInstaller && _configuration.PatchInstallerFolders.Any(f => filePath.StartsWith(f)))
                    {
                        filePath = Path.Combine("..", filePath);
                    }
                    var patchedFile = Path.Combine(options.SitePath, filePath);

                    _logger.LogInformation("Executing a rollback on the path:\n{PatchedFilePath}\nusing the following backup file:\n{BackupFilePath}", patchedFile, rollbackFile);
                    File.Copy(rollbackFile, patchedFile, true);
                }

                // Handles the files that the patch added, which have no earlier version to copy
                // back.
                _filePatcher.RollbackNewFiles(backupExtractedPath, options.SitePath);

                if (tempBackupForNpm != null)
                {
                    _filePatcher.RestoreNpm(options.SitePath, tempBackupForNpm);
                    Directory.Delete(tempBackupForNpm, true);
                }

                // Restores the UI folders saved by BackupFiles and rebuilds tenant screens; a
                // failure here is only logged, so the rest of the rollback still finishes.
                if (uiUpdatedFiles.Any())
                {
                    try
                    {
                        _filePatcher.PatchFrontend(options.SitePath, backupExtractedPath);
                        _filePatcher.RepublishUICustomization(options.SitePath);
                    }
                    catch (Exception uiEx)
                    {
                        _logger.LogError(uiEx, "Failed to restore the Modern UI during the rollback.");
                    }
                }

                Directory.Delete(tmpOutput, true);
                _logger.LogInformation("Rollback completed");
                // A completed rollback still returns 1, because the patch was not applied.
                return 1;
            }

            // Applying the patch meta file
            _logger.LogInformation("Applying a new patch meta file.");
            // The meta file is copied only after every patching step has succeeded, so a failed
            // run leaves the previous patch recorded.
            File.Copy(patchMetaPath, Path.Combine(options.BinPath, _configuration.MetaFile), true);

            _logger.LogInformation("Cleaning up temporary files.");
            Directory.Delete(tmpOutput, true);
            if (tempBackupForNpm != null)
            {
                Directory.Delete(tempBackupForNpm, true);
            }

            _logger.LogInformation("The patch with the {0} version has been applied.", _patchInformation.DisplayVersion);
            return 0;
        }

        /// <summary>
        /// Writes a ZIP archive of everything the patch will overwrite, plus a list of files it
        /// will create, the current meta file, SQL scripts and source files, and returns the
        /// archive path used for rollback.
        /// </summary>
        public virtual string BackupFiles(ValrirexPatchOptions options, List<PatchFileBase> patchedFiles, IEnumerable<string> patchedFolders, string outputDirectory)
        {
            //create a backup
            _logger.LogInformation("Starting the backup of files.");

            // An explicit ZipPath wins; otherwise the archive goes to the backup folder set in
            // web.config.
            var backupFile = options.ZipPath;
            var patchMetaPath = Path.Combine(options.BinPath, _configuration.MetaFile);
            if (string.IsNullOrEmpty(backupFile))
            {
                //Find the site backup folder in web.config
                var webConfig = new WebConfig(Path.Combine(options.SitePath, "web.config"));
                if (string.IsNullOrEmpty(webConfig?.BackupFolder))
                {
                    throw new Exception("Failed to find the backup directory in the web.config file.");
                }

                if (!Directory.Exists(webConfig.BackupFolder))
                {
                    _logger.LogWarning("The backup directory created: {0}", webConfig.BackupFolder);
                    Directory.CreateDirectory(webConfig.BackupFolder);
                }

                string archiveName;
                // The archive is named after the current state: for example "A B" as the display
                // version gives "A_B.zip", and an unpatched site gives its web.config version plus
                // "_origin".
                if (!File.Exists(patchMetaPath))
                {
                    archiveName = webConfig.Version + "_origin";
                }
                else
                {
                    var meta = JsonConvert.DeserializeObject<PatchInformation>(File.ReadAllText(patchMetaPath));
                    archiveName = meta.DisplayVersion.Replace(" ", "_");
                }

                backupFile = Path.Combine(webConfig.BackupFolder, archiveName + ".zip");
            }

            // An existing archive with the same name is deleted, so opening in Update mode starts
            // from an empty archive.
            if (File.Exists(backupFile))
            {
                _logger.LogWarning("The following backup file already exists: " + Path.GetFileName(backupFile) + ". It will be overwritten.");
                File.Delete(backupFile);
            }

            var newFiles = new List<String>();

            using (var archive = ZipFile.Open(backupFile, ZipArchiveMode.Update))
            {
                //backup of patched files
                foreach (var patchedFile in patchedFiles)
                {
                    // Resolves the current site copies of each patched file; an empty result means
                    // the patch adds this file.
                    var backupFileList = GetFilePath(options, _configuration.FileExtensions.ToDictionary(kp => kp.Key, kp => kp.Value.ApplyPatchToLocation), patchedFile, new[] { outputDirectory }, false);
                    if (!backupFileList.Any())
                    {
                        _logger.LogInformation("New file detected: {RelativePath}", patchedFile.RelativePath);

                        // Installer folder entries get a leading ".." so the path points beside
                        // the site folder, which is where rollback removes them from.
                        if (options.PatchInstaller && _configuration.PatchInstallerFolders.Any(f => patchedFile.RelativePath.StartsWith(f)))
                        {
                            newFiles.Add(Path.Combine("..", patchedFile.RelativePath));
                        }
                        else
                        {
                            newFiles.Add(patchedFile.RelativePath);
                        }                        
                        continue;
                    }

                    foreach (var backupFileFromList in backupFileList)
                    {
                        // Makes each entry path relative to the site with forward slashes; for
                        // example, SitePath "C:\site" and file "C:\site\Bin\a.dll" give the folder
                        // "Bin".
                        var dirName = Path.GetDirectoryName(backupFileFromList).Replace(options.SitePath, "").Replace("\\", "/").TrimStart('/');
                        if (options.PatchInstaller && dirName.StartsWith(".."))
                        {
                            // In installer mode a path such as "../Installer" loses its leading
                            // "../" and becomes "Installer"; the rollback adds it back.
                            dirName = dirName.Substring(2).TrimStart('/');
                        }

                        _logger.LogInformation("Creating a backup for the following file: {BackupFilePath}", backupFileFromList);
                        archive.CreateEntryFromFile(backupFileFromList, Path.Combine(dirName, patchedFile.Name));
                    }
                }

                // Additional backup of modified directories that can't be individually compared to the originals.
                if (newFiles.Any())
                {
                    // Written only when at least one new file exists, one relative path per line.
                    using (var writer = new StreamWriter(archive.CreateEntry("new_files.txt").Open()))
                    {
                        foreach (var newFile in newFiles)
                        {
                            writer.WriteLine(newFile);
                            _logger.LogInformation("Recording new file for rollback: {BackupFilePath}", newFile);
                        }
                    }
                }

                // Whole folders are stored under their site-relative names; for example, a file at
                // "<site>/F/x/y.js" becomes "F/x/y.js".
                foreach (var folder in patchedFolders)
                {
                    var absoluteFolder = Path.Combine(options.SitePath, folder);
                    if (Directory.Exists(absoluteFolder))
                    {
                        _logger.LogInformation("Creating a backup of the following folder for a possible rollback: {Folder}", absoluteFolder);
                        var folderName = folder.Replace("\\", "/").TrimStart('/');
                        foreach (var file in Directory.GetFiles(absoluteFolder, "*", SearchOption.AllDirectories))
                        {
                            var newPath = folderName + '/' + file.Substring(absoluteFolder.Length + 1);
                            _logger.LogDebug("Creating a backup for the following file: {BackupFilePath}", file);
                            archive.CreateEntryFromFile(file, newPath);
                        }

                        _logger.LogDebug("Backed up all the files in the {Folder} folder.", absoluteFolder);
                    }
                }

                // Saves the current meta file at the archive root, where the rollback switch
                // recognizes it by name.
                if (File.Exists(patchMetaPath))
                {
                    _logger.LogInformation("Creating a backup for the following file: {PatchMeta}", patchMetaPath);
                    archive.CreateEntryFromFile(patchMetaPath, _configuration.MetaFile);
                }

                // Stores the SQL files from the extracted sql folder under the same relative path,
                // so the rollback can find the patch and rollback scripts by name.
                if (_patchInformation.HasDatabasePatch && !options.OemPatchingExistingPatchAlreadyApplied)
                {
                    //backup of database
                    var sqlFiles = Directory.GetFiles(Path.Combine(outputDirectory, "sql"), "*.sql", SearchOption.AllDirectories);
                    // An empty sql folder fails the backup, and with it the whole run, before
                    // anything is changed.
                    if (sqlFiles == null || sqlFiles.Length == 0)
                    {
                        throw new Exception("The SQL patch and/or rollback files have not been found in the " + outputDirectory + " output directory.");
                    }

                    foreach (var sqlFile in sqlFiles)
                    {
                        var fileName = Path.GetFileName(sqlFile);
                        var dirName = Path.GetDirectoryName(sqlFile).Replace(outputDirectory, "").Replace("\\", "/").TrimStart('/');
                        _logger.LogInformation("Creating a backup for the following file: {SqlFilePath}", sqlFile);
                        archive.CreateEntryFromFile(sqlFile, Path.Combine(dirName, fileName));
                    }
                }
                if (_patchInformation.HasSourceFiles)
                {
                    foreach (var srcFilePath in _filePatcher.GetSourceFilesForBackup(options.SitePath, outputDirectory))
                    {
                        // Source file paths are cut at the site path length, which assumes they
                        // lie under SitePath.
                        var dirName = Path.GetDirectoryName(srcFilePath).Substring(options.SitePath.Length).Replace("\\", "/").TrimStart('/');
                        _logger.LogInformation("Creating a backup for the following file: {BackupFilePath}", srcFilePath);
                        archive.CreateEntryFromFile(srcFilePath, Path.Combine(dirName, Path.GetFileName(srcFilePath)));
                    }
                }
            }
            _logger.LogInformation("Backup completed.");

            return backupFile;
        }

        /// <summary>
        /// Gets the list of patched files for the installed build and downloads their contents into
        /// the output folder; returns the list, or an empty list when the server has nothing to
        /// send.
        /// </summary>
        private List<PatchFileBase> FetchAndDownloadPatchedFiles(ValrirexPatchOptions options, string outputDirectory)
        {
            var patchedFilesInfoUrl = _configuration.BaseUrl + "/api/patch/patchedFiles?version=" + Version;
            // A null list from the service becomes an empty list, so the checksum loop and the
            // return value are never null.
            var patchedFiles = _patchService.Get<List<PatchFileBase>>(patchedFilesInfoUrl).Result.Item1 ?? new List<PatchFileBase>();
            HttpStatusCode statusCode;
            // Without --force, SHA-256 checksums of the current local copies are sent, so the
            // server can judge the local state; it answers Conflict on a mismatch.
            if (!options.Force)
            {
                _logger.LogInformation("Collecting the checksum for patched files…");
                var fileList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in patchedFiles)
                {
                    // Local copies are located with the SearchFileLocation setting, while backup
                    // and patching use ApplyPatchToLocation.
                    foreach (var fileName in GetFilePath(options, _configuration.FileExtensions.ToDictionary(kp => kp.Key, kp => kp.Value.SearchFileLocation), file, null, false))
                    {
                        var checkSum = CryptographyWrapper.SHA256CheckSum(fileName);
                        _logger.LogInformation("File: {FileName}, Checksum: {Checksum}", file.Name, checkSum);
                        // The dictionary is keyed by checksum, so identical files add a single
                        // key; only the keys are sent.
                        fileList[checkSum] = file.Name;
                    }
                    
                }
                _logger.LogInformation("Starting to download files form the server");
                var diffFileList = fileList.Select(a => a.Key).ToArray();
                statusCode = _patchService.Download(_configuration.BaseUrl + "/api/patch/" + Version + "/download", outputDirectory, diffFileList).Result;
            }
            else
            {
                _logger.LogWarning("The --force option has been specified. File hash checks will not be performed.");
                _logger.LogInformation("Starting to download files form the server");
                // With --force no checksums are sent, and a different endpoint is called for the
                // download.
                statusCode = _patchService.Download(_configuration.BaseUrl + "/api/patch/" + Version + "/downloadPathArchive", outputDirectory).Result;
            }
            _logger.LogInformation("Finished download files form the server");

            // OK with no file at the top level of the output folder counts as a failed download.
            if (statusCode == HttpStatusCode.OK)
            {
                if (Directory.GetFiles(outputDirectory).Length == 0)
                {
                    throw new Exception("Failed to download files from the server");
                }
            }
            else if (statusCode == HttpStatusCode.NoContent)
            {
                _logger.LogDebug("No patches are available for download");
                return new List<PatchFileBase>();
            }
            else if (statusCode == HttpStatusCode.Conflict)
            {
                // Conflict and every other non-success status throw, and Process turns the
                // exception into exit code 1.
                throw new Exception("The server reported a checksum mismatch for one or more files");
            }
            else
            {
                throw new Exception(string.Format("The server returned an unknown error ({0})", statusCode));
            }
            return patchedFiles;
        }

        /// <summary>
        /// Looks for the unmodified base copy of a file under the BaseFiles folder of the extracted
        /// patch and returns the first match by name, or null.
        /// </summary>
        private string GetCommonAncestorFilePath(string sourceDirectory, string fileName)
        {
            var backupRoot = Path.Combine(sourceDirectory, "BaseFiles");

            if (!Directory.Exists(backupRoot))
            {
                return null;
            }

            return Directory.EnumerateFiles(backupRoot, fileName, SearchOption.AllDirectories).FirstOrDefault();
        }

        /// <summary>
        /// Null or a different provider string returns false.
        /// </summary>
        private static bool IsPgSqlProvider(string databaseProvider)
        {
            return string.Equals(databaseProvider, PgSqlProvider, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "25.101.153" parses below 26.200 and returns true; "26.200" or "26.200.1" returns false.
        /// An unparseable version also returns false, so the PgSql check does not block it.
        /// </summary>
        private static bool IsVersionBelow2026R2(string version)
        {
            return System.Version.TryParse(version, out var parsedVersion) && parsedVersion < _firstVersion2026R2;
        }
    }
}
