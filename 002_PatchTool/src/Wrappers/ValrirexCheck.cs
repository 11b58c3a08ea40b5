/*
 * Checks whether a newer patch exists for the ERP installation in options.BinPath and reports the
 * answer as an exit code. It reads the version of PX.Data.dll and, when the metadata file sits
 * next to it, that file's DisplayVersion. Both go to CheckPatchAvailability from the base class,
 * and its answer is mapped to 1 for a patch found or 0 for none.
 */
using System.IO;
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Patch.Common;
using PatchTool.CommandLineOptions;
using PatchTool.Configuration;
using PatchTool.Services.Interfaces;

namespace PatchTool.Wrappers
{
    /// <summary>
    /// Check if Valrirex ERP is up to date
    /// </summary>
    internal class ValrirexCheck : ValrirexBase<ValrirexCheckOption>
    {
        /// <summary>
        /// Initialize a new instance
        /// </summary>
        /// <param name="patchService">The patch management service</param>
        /// <param name="configuration">The application configuration</param>
        /// <param name="logger">The logger</param>
        public ValrirexCheck(IPatchService patchService, IOptions<ApplicationConfiguration> configuration, ILogger<ValrirexCheck> logger)
            : base(patchService, configuration, logger)
        {
        }

        /// <inheritdoc/>
        public override int Process(ValrirexCheckOption options)
        {
            var erpFilePath = Path.Combine(options.BinPath, "PX.Data.dll");
            // Without PX.Data.dll the folder counts as invalid, and the method returns 3 before
            // any other work.
            if (!File.Exists(erpFilePath))
            {
                _logger.LogError("Invalid directory with the Valrirex ERP binary files: " + options.BinPath);
                return 3;
            }

            var erpVersion = GetVersion(erpFilePath);
            _logger.LogInformation("Found version: {ver}", erpVersion);

            var currentMetaPath = Path.Combine(options.BinPath, _configuration.MetaFile);
            string currentDisplayVersion = null;
            // A missing metadata file leaves the display version null, and that null is what the
            // availability check receives.
            if (File.Exists(currentMetaPath))
            {
                currentDisplayVersion = JsonConvert.DeserializeObject<PatchInformation>(File.ReadAllText(currentMetaPath)).DisplayVersion;
            }

            var (response, status, message) = CheckPatchAvailability(erpVersion, currentDisplayVersion);

            // Code 1 needs both an OK status and a non-empty response. Any other status, including
            // errors, falls through to 0, the same code that means no patch is available.
            if (status == HttpStatusCode.OK && !string.IsNullOrEmpty(response))
            {
                _logger.LogInformation("A new patch found: {response}", response);
                return 1;
            }

            _logger.LogWarning("No patches are available for download");
            return 0;
        }
    }
}
