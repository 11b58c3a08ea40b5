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
        /// Copies the cached archive of the given patch into the site's work folder when its
        /// checksum matches.
        /// </summary>
        void FetchPatchArchive(ValrirexPatchOptions options, string version, string nextPatchDisplayVersion, string expectedChecksum);

        /// <summary>
        /// Stores the archive of the given patch from the work folder.
        /// </summary>
        void StorePatchArchive(ValrirexPatchOptions options, PatchInformation nextPatchInformation, string outputDirectory);
    }
}
