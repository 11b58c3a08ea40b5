/*
 * Checks whether a fixed symbol file is present in a site's bin folder. It can also download a
 * symbol zip for a patch version from the configured base URL and extract it through
 * IArchiveHelper. The extracted paths are returned as PatchFileBase entries, each marked as
 * changed. Missing or failed downloads return an empty list, and the temporary zip is deleted in
 * every case.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Patch.Common;
using Patch.Common.Helpers;
using PatchTool.Configuration;
using PatchTool.Services.Interfaces;

namespace PatchTool.Services
{
    internal class PdbService : IPdbService
    {
        private readonly ILogger<PdbService> _logger;
        private readonly ApplicationConfiguration _configuration;
        private readonly IArchiveHelper _archiveHelper;

        public PdbService(
            IArchiveHelper archiveHelper,
            IOptions<ApplicationConfiguration> configuration,
            ILogger<PdbService> logger)
        {
            _archiveHelper = archiveHelper;
            _logger = logger;
            _configuration = configuration.Value;
        }

        /// <inheritdoc cref="IPdbService.IsPdbInstalled" />
        public bool IsPdbInstalled(string siteBinPath)
        {
            // Only this one file name is checked; other symbol files in the folder are not
            // considered.
            return File.Exists(Path.Combine(siteBinPath, "PX.Data.pdb"));
        }

        /// <inheritdoc cref="IPdbService.DownloadAndExtractPdbArchive"/>
        public async Task<System.Collections.Generic.IEnumerable<PatchFileBase>> DownloadAndExtractPdbArchive(string patchVersion, string destinationDirectory)
        {
            _logger.LogInformation("Download of the symbol archive has started.");

            var archiveFileName = patchVersion + ".zip";
            // Takes the first four characters, for example 24.105.0012 gives 24.1. A shorter
            // version throws ArgumentOutOfRangeException before the try, so there is nothing to
            // clean up.
            var yearReleaseBuild = patchVersion.Substring(0, 4);

            var archiveDownloadUrl = _configuration.BasePdbUrl + "/builds/zip/symbols/" + yearReleaseBuild + "/" + archiveFileName;
                                                               
            // The temporary zip is written inside destinationDirectory, which must already exist
            // because FileStream does not create folders.
            var tempArchivePath = Path.Combine(destinationDirectory, archiveFileName);
            try
            {
                _logger.LogInformation("Downloading the symbol archive to the path: {path}", tempArchivePath);

                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromMinutes(3)
                };

                using var response = await client.GetAsync(archiveDownloadUrl, HttpCompletionOption.ResponseHeadersRead);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var fileStream = new FileStream(tempArchivePath, FileMode.Create, FileAccess.Write, FileShare.None);

                    await stream.CopyToAsync(fileStream);
                    _logger.LogInformation("Download has completed successfully. The file has been saved to the path: {path}", tempArchivePath);
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.LogWarning("No symbols are available for the {patchVersion} patch version.", patchVersion);
                    // A 404 means no symbols exist for this version and is only a warning; any
                    // other status logs an error. Neither case throws.
                    return Enumerable.Empty<PatchFileBase>();
                }
                else
                {
                    _logger.LogError("Failed to download the .pdb file archive. Please download the archive manually from {url}, if needed.", archiveDownloadUrl);
                    return Enumerable.Empty<PatchFileBase>();
                }

                _logger.LogInformation("Extracting the symbol archive to the path: {path}", destinationDirectory);
                // ToArray forces the whole sequence to be enumerated before the finally block
                // deletes the archive, which matters if Extract returns a lazy sequence.
                return _archiveHelper.Extract(tempArchivePath, destinationDirectory, null, null)
                    .Select(f => new PatchFileBase
                    {
                        Name = Path.GetFileName(f),
                        RelativePath = f,
                        HasChangedSinceLastPatch = true
                    })
                    .ToArray();
            }
            finally
            {
                // Also runs on early returns and exceptions, so a partially written zip is removed
                // as well.
                if (File.Exists(tempArchivePath))
                    File.Delete(tempArchivePath);
            }
        }
    }
}
