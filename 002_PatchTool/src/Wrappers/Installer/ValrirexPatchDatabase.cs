/*
 * Applies the database part of an installed patch. It first checks that the site's binaries exist
 * and that the bin folder holds a patch.json. It then gets the patch archive from the options or
 * by download, verifies the signature of the inner archive unless told to skip, and checks that
 * the metadata inside the archive names the same version as the site. Finally it stores the
 * archive in the cache and runs the SQL patch script. All work happens under AppDataPath/tmp,
 * which is wiped at the start. Process returns 0 on success or when the patch has no database
 * part, and 1 when any check fails.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Patch.Common;
using PatchTool.CommandLineOptions;
using PatchTool.CommandLineOptions.Installer;
using PatchTool.Configuration;
using PatchTool.FilePatches;
using PatchTool.FilePatches.Patchers;
using PatchTool.Services;
using PatchTool.Services.Interfaces;
using PatchTool.SqlServices.DbAccessor;

namespace PatchTool.Wrappers.Installer
{
    internal class ValrirexPatchDatabase : ValrirexBaseDB<ValrirexPatchDatabaseOptions>
    {
        /// <summary>
        /// Name of the work folder created under options.AppDataPath; it is cleared at the start of
        /// every run.
        /// </summary>
        private const string _tmpDir = "tmp";
        private readonly FilePatcher _filePatcher;
        private readonly ISignService _signService;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Static, so each Process run overwrites it and the value is shared process-wide. It holds
        /// the build version read from the installed system assembly.
        /// </summary>
        public static string Version { get; set; }
        /// <summary>
        /// Metadata read from inside the downloaded or supplied archive, as opposed to the local
        /// patchInformation read from the site's bin folder.
        /// </summary>
        private PatchInformation _patchInformation { get; set; }
        public ValrirexPatchDatabase(
            FilePatcher filePatcher,
           ISignService signService,
           IPatchService patchService,
           IOptions<ApplicationConfiguration> configuration,
           ILogger<ValrirexPatchDatabase> logger,
           IDbAccessor dbAccessor,
           ICacheService cacheService)
           : base(patchService, configuration, logger, dbAccessor)
        {
            _filePatcher = filePatcher;
            _signService = signService;
            _cacheService = cacheService;
        }

        public override int Process(ValrirexPatchDatabaseOptions options)
        {
            _logger.LogInformation("Starting the patching of the database.");
            _logger.LogInformation("Verifying the Valrirex ERP version.");

            VerifyZipPath(options.ZipPath);

            // The presence of this assembly shows that BinPath really holds the ERP binaries. The
            // same file supplies the installed version and is passed to signature verification.
            var systemAssembly = Path.Combine(options.BinPath, "PX.Data.dll");
            var tmpFolderPath = Path.Combine(options.AppDataPath, _tmpDir);
            var tmpDownloadFolderPath = Path.Combine(tmpFolderPath, "download");

            // Old contents must go, because ZipFile.ExtractToDirectory throws when a destination
            // file already exists.
            if (Directory.Exists(tmpFolderPath))
            {
                Directory.Delete(tmpFolderPath, true);
            }

            Directory.CreateDirectory(tmpFolderPath);

            if (!File.Exists(systemAssembly))
            {
                _logger.LogError("Invalid directory with the Valrirex ERP binary files: " + options.BinPath);
                return 1;
            }

            Version = GetVersion(systemAssembly);

            // The site's own patch.json records which patch is installed; without it there is no
            // version to reapply, so the run fails.
            var patchMetaFile = Path.Combine(options.BinPath, _configuration.MetaFile);
            PatchInformation? patchInformation = null;
            if (!File.Exists(patchMetaFile))
            {
                _logger.LogWarning(
                    "The site has not been patched because the patch.json file couldn't be found.");
                return 1;
            }

            // The null-forgiving operator hides a null result; a file containing only "null" would
            // fail on the property access in the next line.
            patchInformation = JsonConvert
                .DeserializeObject<PatchInformation>(File.ReadAllText(patchMetaFile))!;
            _logger.LogInformation("Found version: {ver}", patchInformation.DisplayVersion );

            // It runs before PatchArchivePath is tested, so a path it places in options would
            // decide whether the download branch is taken.
            _cacheService.FetchPatchArchive(options, Version, patchInformation.DisplayVersion, patchInformation.CheckSum);

            // With no local archive, the archive is downloaded to
            // tmp/download/<DisplayVersion>.zip and unpacked into tmp. For example, DisplayVersion
            // "25.100.0004" gives tmp/download/25.100.0004.zip.
            if (string.IsNullOrEmpty(options.PatchArchivePath))
            {
                try
                {
                    _logger.LogInformation("Requesting patch information from the following server: {url}",
                        _configuration.BaseUrl);

                    if (!Directory.Exists(tmpDownloadFolderPath))
                    {
                        Directory.CreateDirectory(tmpDownloadFolderPath);
                    }

                    var archivePath = Path.Combine(tmpDownloadFolderPath, patchInformation.DisplayVersion + ".zip");

                    // .Result blocks on the async download, and any nonzero code counts as
                    // failure. Exceptions from the download or from extraction are caught below,
                    // logged, and turned into return code 1.
                    if (_patchService.DownloadPatchArchive(new ValrirexPatchDownloadOptions()
                    {
                        Archive = archivePath,
                        SitePath = options.SitePath,
                        PatchVersion = patchInformation.DisplayVersion
                    }, _configuration.BaseUrl).Result != 0)
                    {
                        _logger.LogWarning("The patch archive could not be downloaded for the database version: {Version}", Version);
                        return 1;
                    }

                    ZipFile.ExtractToDirectory(archivePath, tmpFolderPath);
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
                // This extraction sits outside the try block, so a corrupt or missing supplied
                // archive throws out of Process instead of returning 1.
                ZipFile.ExtractToDirectory(options.PatchArchivePath, tmpFolderPath);
            }

            // VERIFYING THE SIGNATURE
            var updateArchivePath = Path.Combine(tmpFolderPath, patchInformation.ArchiveName);
            var signatureFilePath = Path.ChangeExtension(updateArchivePath, SignServiceConfiguration.SignatureFileExtension);

            if (options.SkipSignatureVerification)
            {
                _logger.LogWarning("Signature verification is being skipped as requested.");
            }
            else
            {
                _logger.LogInformation("Checking the signature file.");
                if (!File.Exists(signatureFilePath))
                {
                    _logger.LogError("The " + signatureFilePath + " signature file cannot be found.");
                    return 1;
                }

                _logger.LogInformation("Verifying the signature.");
                // The installed system assembly is passed along with the archive and its
                // signature; a false result aborts before anything is unpacked.
                if (!_signService.VerifyCodeSign(
                    systemAssembly,
                    updateArchivePath,
                    signatureFilePath))
                {
                    // Invalid signature. Print an error and abort
                    _logger.LogError("The ZIP archive with patch files has an invalid signature. The update operation has been aborted.");
                    return 1;
                }
            }

            _logger.LogInformation("Extracting the zip archive with patched files.");
            // The inner archive is unpacked into the same tmp folder as the outer one, so a file
            // name present in both makes the extraction throw.
            ZipFile.ExtractToDirectory(updateArchivePath, tmpFolderPath);

            var metaPath = Path.Combine(tmpFolderPath, _configuration.MetaFile);
            if (!File.Exists(metaPath))
            {
                _logger.LogError("The patch meta file has not been found at the following location: {PatchMetaPath}", metaPath);
                return 1;
            }
            _logger.LogInformation("Verifying the patch information.");
            _patchInformation = JsonConvert
                .DeserializeObject<PatchInformation>(File.ReadAllText(metaPath))!;

            // The version must match exactly, with ordinal, case-sensitive equality, so an archive
            // built for a different patch cannot be applied to this site's database.
            if (!patchInformation.DisplayVersion.Equals(_patchInformation.DisplayVersion))
            {
                _logger.LogError(
                    "The ZIP archive with patch files has an invalid version ({br}). The update has been aborted.",
                    _patchInformation.DisplayVersion);
                return 1;
            }

            // Caching happens before the database-patch check, so archives without a SQL part are
            // still stored.
            _cacheService.StorePatchArchive(options, _patchInformation, tmpDownloadFolderPath);

            // Update the database only if a database patch exists
            if (!_patchInformation.HasDatabasePatch)
            {
                _logger.LogWarning("The current patch doesn't contain patch files for the database.");
                // This success path returns without deleting tmp; the next run wipes it at its
                // start.
                return 0;
            }

            // The script is expected at tmp/sql/<PatchSqlFileName> inside the unpacked inner
            // archive.
            var patchSqlFile = Path.Combine(tmpFolderPath, "sql", SqlFilePatcher.PatchSqlFileName);
            _logger.LogInformation("Patching the database with the following patch file: {PatchFile}", patchSqlFile);
            _filePatcher.PatchSql(patchSqlFile);

            _logger.LogInformation("Cleaning up temporary files.");
            // Cleanup is reached only after PatchSql returns; if the script throws, the unpacked
            // files stay in place.
            Directory.Delete(tmpFolderPath, true);

            _logger.LogInformation(
                "The patch with Version {0} has been applied to the Valrirex ERP database.",
                _patchInformation.DisplayVersion);

            return 0;
        }

    }
}
