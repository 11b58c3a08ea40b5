/*
 * Keeps downloaded patch archives in a machine-wide application data folder so that later runs can
 * reuse them. FetchPatchArchive checks a cached zip named after the display version against an
 * expected checksum. It reads that checksum from the meta file inside the zip. On a match it
 * prunes older cached zips and sets options.PatchArchivePath to the cached copy. StorePatchArchive
 * copies a freshly downloaded archive into the same folder. It does nothing once PatchArchivePath
 * is set, so an archive taken from the cache is never copied back. The two methods share only the
 * cache folder fixed in the constructor and the options object passed to them.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Patch.Common;
using PatchTool.CommandLineOptions;
using PatchTool.Configuration;
using PatchTool.Services.Interfaces;

namespace PatchTool.Services
{
    /// <inheritdoc cref="ICacheService" />
    internal class CacheService : ICacheService
    {
        /// <summary>
        /// Created by the constructor if missing, so both public methods can assume the folder
        /// exists.
        /// </summary>
        private readonly string _cacheFolder;
        /// <summary>
        /// Name of the zip entry whose JSON is deserialized as PatchInformation to obtain the
        /// archive's CheckSum.
        /// </summary>
        private readonly string _metaFile;
        private readonly ILogger<CacheService> _logger;
        protected readonly IPatchService _patchService;

        public CacheService(
            IPatchService patchService,
            IOptions<ApplicationConfiguration> configuration,
            ILogger<CacheService> logger
        )
        {
            _patchService = patchService;
            _logger = logger;
            _metaFile = configuration.Value.MetaFile;
            // CommonApplicationData is shared by all users of the machine, so every account
            // running the tool sees the same cache.
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var appCachePathString = Path.Combine(appDataPath, "ValrirexPatchTool");
            // CreateDirectory would also succeed on an existing folder; the Exists check only
            // decides whether the creation is logged.
            if (!Directory.Exists(appCachePathString))
            {
                _logger.LogInformation("Creating application cache folder at the following location: {AppCacheFolder}", appCachePathString);
                Directory.CreateDirectory(appCachePathString);
            }
            _cacheFolder = appCachePathString;
        }

        /// <inheritdoc cref="ICacheService.FetchPatchArchive" />
        public void FetchPatchArchive(ValrirexPatchOptions options, string version, string nextPatchDisplayVersion, string expectedChecksum)
        {
            // Returning here leaves PatchArchivePath as the caller supplied it, so no cached copy
            // is offered.
            if (options.SkipCachedPatchArchive)
            {
                _logger.LogWarning("Skipped loading the patch archive from cache due to configuration settings.");
                return;
            }
            
            // An archive path that is already set takes precedence, and the cache is not consulted
            // at all.
            if (!string.IsNullOrEmpty(options.PatchArchivePath))
                return;

            // StorePatchArchive builds the file name with the same rule, so what it stores is what
            // this method later finds. For example, display version 24.105.0012.34 becomes
            // 24.105.0012.34.zip.
            var archiveFileName = nextPatchDisplayVersion + ".zip";
            var cachedPatchArchivePath = Path.Combine(_cacheFolder, archiveFileName);

            if (!File.Exists(cachedPatchArchivePath))
            {
                _logger.LogInformation("No cached patch archive found at the following location: {CachedPatchArchivePath} ", cachedPatchArchivePath);
                return;
            }

            // Without an expected checksum the cached file cannot be verified, so it is ignored
            // but left on disk.
            if (string.IsNullOrEmpty(expectedChecksum))
            {
                _logger.LogWarning(
                    "No expected patch checksum is available; the cached patch archive at {CachedPatchArchivePath} will be ignored and a fresh copy downloaded.",
                    cachedPatchArchivePath);
                return;
            }

            // A zip with no meta entry, unreadable JSON or an empty checksum is deleted.
            // StorePatchArchive skips the copy when the file already exists, so a bad copy left
            // here would never be replaced.
            if (!TryReadCachedArchiveChecksum(cachedPatchArchivePath, out string cachedChecksum))
            {
                _logger.LogWarning(
                    "Failed to read the checksum from the cached patch archive at {CachedPatchArchivePath}. The archive will be deleted and downloaded again.",
                    cachedPatchArchivePath);
                TryDeleteCachedArchive(cachedPatchArchivePath);
                return;
            }

            // Case-insensitive, so checksums that differ only in letter case, such as AB12 and
            // ab12, count as equal.
            if (!string.Equals(cachedChecksum, expectedChecksum, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(
                    "The cached patch archive at {CachedPatchArchivePath} is out of date (checksum mismatch). The stale archive will be deleted and a fresh copy downloaded.",
                    cachedPatchArchivePath);
                TryDeleteCachedArchive(cachedPatchArchivePath);
                return;
            }

            // Pruning happens only after the current archive is verified. It uses a plain
            // substring test: with version 24.105, the file 24.105.0010.zip is deleted while the
            // current 24.105.0012.zip is kept.
            foreach (var file in Directory.GetFiles(_cacheFolder, "*.zip"))
            {
                var fileName = Path.GetFileName(file);
                if (fileName != archiveFileName && fileName.Contains(version))
                {
                    _logger.LogInformation("Deleting old cached patch archive located at: {ArchivePath}", file);
                    File.Delete(file);
                }
            }

            _logger.LogInformation("Using cached patch archive located at: {CachedPatchArchivePath}", cachedPatchArchivePath);
            // Setting this path both hands the cached archive to the caller and makes a later
            // StorePatchArchive call return at once.
            options.PatchArchivePath = cachedPatchArchivePath;
        }

        /// <inheritdoc cref="ICacheService.StorePatchArchive" />
        public void StorePatchArchive(ValrirexPatchOptions options, PatchInformation nextPatchInformation, string outputDirectory)
        {
            // A path that is already set, whether given by the user or chosen from the cache,
            // means there is nothing new to store.
            if (!string.IsNullOrEmpty(options.PatchArchivePath))
                return;

            var archiveFileName = nextPatchInformation.DisplayVersion + ".zip";
            // The downloaded archive is expected directly under outputDirectory with the same
            // display-version file name.
            var downloadedPatchArchivePath = Path.Combine(outputDirectory, archiveFileName);
            if (!File.Exists(downloadedPatchArchivePath))
            {
                _logger.LogWarning("The patch archive file has not been found at the following location: {DownloadedPatchArchivePath}", downloadedPatchArchivePath);
                return;
            }

            var cachedPatchArchivePath = Path.Combine(_cacheFolder, archiveFileName);
            // An existing cached copy is kept as is; stale copies are removed by
            // FetchPatchArchive, not here.
            if (File.Exists(cachedPatchArchivePath))
            {
                _logger.LogInformation("The patch archive is already stored in the cache folder at: {CachedPatchArchivePath}", cachedPatchArchivePath);
                return;
            }
            
            // Copy without overwrite throws an IOException if the target appears between the
            // Exists check and this call.
            File.Copy(downloadedPatchArchivePath, cachedPatchArchivePath);
            _logger.LogInformation("Cached patch archive stored at the following location: {CachedPatchArchivePath}", cachedPatchArchivePath);
        }

        /// <summary>
        /// Returns true only when the meta entry was found, parsed and carried a non-empty
        /// checksum. An exception while opening or parsing becomes false with a warning.
        /// </summary>
        private bool TryReadCachedArchiveChecksum(string cachedPatchArchivePath, out string checksum)
        {
            checksum = null;
            try
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(cachedPatchArchivePath);
                var entry = archive.GetEntry(_metaFile);
                if (entry is null)
                {
                    _logger.LogWarning(
                        "The cached patch archive at {CachedPatchArchivePath} does not contain the {MetaFile} meta file.",
                        cachedPatchArchivePath, _metaFile);
                    return false;
                }

                using var streamReader = new StreamReader(entry.Open());
                var patchInfo = JsonConvert.DeserializeObject<PatchInformation>(streamReader.ReadToEnd());
                // A JSON body of null deserializes to null, leaving checksum null, so the method
                // returns false.
                checksum = patchInfo?.CheckSum;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read the meta file from the cached patch archive at {CachedPatchArchivePath}.",
                    cachedPatchArchivePath);
                return false;
            }

            return !string.IsNullOrEmpty(checksum);
        }

        /// <summary>
        /// Delete failures are logged and swallowed, so FetchPatchArchive still returns normally
        /// even though the file may remain.
        /// </summary>
        private void TryDeleteCachedArchive(string cachedPatchArchivePath)
        {
            try
            {
                File.Delete(cachedPatchArchivePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete the cached patch archive at {CachedPatchArchivePath}.", cachedPatchArchivePath);
            }
        }
    }
}
