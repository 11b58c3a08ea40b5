using System.Collections.Generic;
using System.Threading.Tasks;
using Patch.Common;

namespace PatchTool.Services.Interfaces
{
    /// <summary>
    /// Fetches the debug symbols of a patch.
    /// </summary>
    internal interface IPdbService
    {
        bool IsPdbInstalled(string siteBinPath);

        Task<IEnumerable<PatchFileBase>> DownloadAndExtractPdbArchive(string patchVersion, string destinationDirectory);
    }
}
