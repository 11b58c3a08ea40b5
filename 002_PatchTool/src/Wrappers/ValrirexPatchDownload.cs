/*
 * Downloads a patch archive from the configured BaseUrl and returns the patch service's result
 * code unchanged as the exit code.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PatchTool.CommandLineOptions;
using PatchTool.Configuration;
using PatchTool.Services.Interfaces;

namespace PatchTool.Wrappers
{
    internal class ValrirexPatchDownload: ValrirexBase<ValrirexPatchDownloadOptions>
    {
        public ValrirexPatchDownload(IPatchService patchService, IOptions<ApplicationConfiguration> configuration, ILogger<ValrirexPatchDownload> logger)
            : base(patchService, configuration, logger)
        {
        }

        public override int Process(ValrirexPatchDownloadOptions options)
        {
            // .Result blocks until the async download finishes; a faulted task surfaces here as an
            // AggregateException.
            return _patchService.DownloadPatchArchive(options, _configuration.BaseUrl).Result;
        }
    }
}
