using Patch.Common;
using PatchTool.CommandLineOptions;

namespace PatchTool.Services.Interfaces
{
    /// <summary>
    /// Keeps downloaded patch archives on this machine.
    /// </summary>
    internal interface ICacheService
    {
        /// <summary>
        /// Points the options at the cached archive of the given patch when its checksum matches.
        /// </summary>
        void FetchPatchArchive(ValrirexPatchOptions options, string version, string nextPatchDisplayVersion, string expectedChecksum);

        /// <summary>
        /// Stores the downloaded archive of the given patch in the cache.
        /// </summary>
        void StorePatchArchive(ValrirexPatchOptions options, PatchInformation nextPatchInformation, string outputDirectory);
    }
}
