using System.Collections.Generic;
using System.IO.Compression;

namespace Patch.Common.Helpers
{
    /// <summary>
    /// Builds, extracts and compresses patch archives. GenerateArchive reports the produced zip
    /// name through an out parameter and returns the patch files it described.
    /// </summary>
    public interface IArchiveHelper
    {
        /// <summary>
        /// Generates a zip archive
        /// </summary>
        /// <param name="baseFilesPathsToAdd">Files &amp; folders to add that are relative to the sourceDirectory.</param>
        /// <param name="zipName">The name of the zip file generated.</param>
        /// <param name="clientSideAppsChangedSinceLastPatch">True iff there has been any kind of change, from file content over file additions to deletions, at least one subdirectory within the sourceDirectory's clientDevice.</param>
        List<PatchFile> GenerateArchive(string sourceDirectory, Dictionary<string, string> filesWithChecksums, IEnumerable<string> baseFilesPathsToAdd, Dictionary<string, string> changedDbFilesWithChecksums, out string zipName, bool? clientSideAppsChangedSinceLastPatch = null);

        /// <summary>
        /// Extracts entries from zipPath into destinationPath, optionally narrowed by file names,
        /// folder names and an extra entry predicate, and returns a collection of strings. The
        /// optional filters default to null.
        /// </summary>
        IReadOnlyCollection<string> Extract(string zipPath, string destinationPath, IEnumerable<string> filesToExtract = null, IEnumerable<string> foldersToExtract = null, System.Func<ZipArchiveEntry, bool> additionalFilter = null);

        /// <summary>
        /// Compress files into an archive
        /// </summary>
        /// <remarks>Works like a charm with both, absolute and relative paths. Does not contain any subdirectory name in the compressed bundle.</remarks>
        void Compress(string srcDir, IEnumerable<string> relativePaths, string dstArchive);
    }
}
