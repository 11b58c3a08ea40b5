/*
 * Builds, writes and unpacks zip archives for patches. GenerateArchive packs three groups of files
 * into one new zip: tracked files, base files and changed database files. For tracked and database
 * files it also returns a PatchFile record with the old and new SHA-256 checksums, so callers can
 * see what changed. Compress zips a given list of relative paths. Extract unpacks the entries
 * picked by name, by folder and by an optional predicate, and refuses any entry that would land
 * outside the destination folder. The logger is the only state the methods share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Patch.Common.Helpers
{
    public class ArchiveHelper : IArchiveHelper
    {
        private readonly ILogger<ArchiveHelper> _logger;

        public ArchiveHelper(ILogger<ArchiveHelper> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Root folders whose paths are recorded as they are; any other tracked file has its first
        /// folder removed from the recorded RelativePath.
        /// </summary>
        private static readonly IEnumerable<string> _allowedRootFolders = new[] {"FrontendSources", "Data", "Scripts"};

        public List<PatchFile> GenerateArchive(
            string sourceDirectory,
            Dictionary<string, string> filesWithChecksums,
            IEnumerable<string> baseFilesPathsToAdd,
            Dictionary<string, string> changedDbFilesWithChecksums,
            out string zipName,
            bool? clientSideAppsChangedSinceLastPatch)
        {
            _logger.LogInformation("Generate patch archive");
            var patchedFiles = new List<PatchFile>();

            // A GUID name keeps each run from hitting an existing file, which Create mode would
            // reject. The path is relative, so the zip lands in the current working directory, and
            // the caller gets that name through zipName.
            zipName = $"{Guid.NewGuid()}.zip";

            using (var archive = ZipFile.Open(zipName, ZipArchiveMode.Create))
            {
                foreach (var filePathPair in filesWithChecksums)
                {
                    var relativePath = filePathPair.Key;
                    var sourcePath = Path.Combine(sourceDirectory, relativePath);
                    // The entry always uses the full key. Only the RelativePath recorded in
                    // PatchFile is shortened below, so the two can differ.
                    var entry = archive.CreateEntry(relativePath, CompressionLevel.Optimal);

                    using (var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var destinationStream = entry.Open())
                    {
                        // Example: "App\bin\x.dll" is recorded as "bin\x.dll", while "Data\x.json"
                        // keeps its path. The root test is a plain prefix match, so
                        // "DataExtra\..." also counts as allowed.
                        var firstSeparatorIndex = relativePath.IndexOf(Path.DirectorySeparatorChar);
                        if (firstSeparatorIndex >= 0 && firstSeparatorIndex < sourcePath.Length
                                                     && !_allowedRootFolders.Any(f => relativePath.StartsWith(f)))
                        {
                            relativePath = relativePath.Substring(firstSeparatorIndex + 1);
                        }

                        _logger.LogInformation(
                            "Adding the {File} patch file to the patch archive.",
                            filePathPair.Key);

                        // The checksum is read while sourceStream is open; FileShare.Read lets
                        // that second read happen.
                        var sha256CheckSum = CryptographyWrapper.SHA256CheckSum(sourcePath);
                        bool hasChanged;
                        if (Path.GetExtension(sourcePath).Equals(".tgz", StringComparison.OrdinalIgnoreCase))
                        {
                            // For .tgz files, an explicit false from
                            // clientSideAppsChangedSinceLastPatch forces "unchanged" even if the
                            // checksum differs. Null is treated as true, so only the checksum
                            // decides.
                            hasChanged = (clientSideAppsChangedSinceLastPatch ?? true)
                                         && filePathPair.Value != sha256CheckSum;
                            _logger.LogInformation(
                                "Tgz {File}: HasChangedSinceLastPatch = {Changed} (based on ClientSideApps changes).",
                                filePathPair.Key,
                                hasChanged);
                        }
                        else
                        {
                            hasChanged = filePathPair.Value != sha256CheckSum;
                        }

                        patchedFiles.Add(new PatchFile
                        {
                            Name = Path.GetFileName(relativePath),
                            RelativePath = relativePath,
                            SourceChecksum = sha256CheckSum,
                            OldChecksum = filePathPair.Value,
                            HasChangedSinceLastPatch = hasChanged
                        });

                        // The copy runs after the record is added. If it throws, the using block
                        // still disposes the streams, and the exception leaves the method.
                        sourceStream.CopyTo(destinationStream);
                    }
                }

                // Base files go under "BaseFiles" at default compression, and no PatchFile record
                // is made for them.
                foreach (var baseFilePathToAdd in baseFilesPathsToAdd)
                {
                    // Example: "C:\Build\Files\lib\a.dll" becomes "lib\a.dll" and is stored as
                    // "BaseFiles\lib\a.dll". The first "Files" anywhere in the path is used. A
                    // path without it is stored whole.
                    var filesIndex = baseFilePathToAdd.IndexOf("Files");
                    var filesRelativePath = filesIndex >= 0
                        ? baseFilePathToAdd.Substring(filesIndex + "Files".Length).TrimStart('\\')
                        : baseFilePathToAdd;

                    var entry = archive.CreateEntry(Path.Combine("BaseFiles", filesRelativePath));

                    using (var sourceStream = new FileStream(baseFilePathToAdd, FileMode.Open, FileAccess.Read,
                        FileShare.Read))
                    using (var destinationStream = entry.Open())
                    {
                        _logger.LogInformation(
                            "Adding the base file {File} to the patch archive.",
                            baseFilePathToAdd);

                        sourceStream.CopyTo(destinationStream);
                    }
                }

                foreach (var dbFilePathPair in changedDbFilesWithChecksums)
                {
                    var filePath = dbFilePathPair.Key;
                    var checkSum = dbFilePathPair.Value;

                    // Keeps the path from the first "Database\" on. Example:
                    // "D:\out\Database\Scripts\1.sql" becomes "Database\Scripts\1.sql". Here the
                    // entry name and the recorded RelativePath are the same.
                    var databaseIndex = filePath.IndexOf("Database\\");
                    var relativePath = databaseIndex >= 0
                        ? filePath.Substring(databaseIndex)
                        : filePath;

                    var entry = archive.CreateEntry(relativePath);
                    using (var sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var destinationStream = entry.Open())
                    {
                        _logger.LogInformation(
                            "Adding the database file {File} to the patch archive.",
                            filePath);

                        var sha256CheckSum = CryptographyWrapper.SHA256CheckSum(filePath);
                        patchedFiles.Add(new PatchFile
                        {
                            Name = Path.GetFileName(relativePath),
                            RelativePath = relativePath,
                            SourceChecksum = sha256CheckSum,
                            OldChecksum = checkSum,
                            HasChangedSinceLastPatch = checkSum != sha256CheckSum
                        });

                        sourceStream.CopyTo(destinationStream);
                    }
                }
            }

            return patchedFiles;
        }

        /// <summary>
        /// Each relative path becomes the entry name as given. dstArchive must not already exist,
        /// since Create mode opens it as a new file.
        /// </summary>
        public void Compress(string srcDir, IEnumerable<string> relativePaths, string dstArchive)
        {
            using var archive = ZipFile.Open(dstArchive, ZipArchiveMode.Create);

            foreach (var relativePath in relativePaths)
            {
                var entry = archive.CreateEntry(relativePath, CompressionLevel.Optimal);
                using (var sourceStream = new FileStream(Path.Combine(srcDir, relativePath), FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                using (var destinationStream = entry.Open())
                {
                    sourceStream.CopyTo(destinationStream);
                }

                _logger.LogInformation("Added {RelativePath} to archive.", relativePath);
            }
        }

        public IReadOnlyCollection<string> Extract(
            string zipPath,
            string destinationPath,
            IEnumerable<string> filesToExtract = null,
            IEnumerable<string> foldersToExtract = null,
            Func<ZipArchiveEntry, bool> additionalFilter = null)
        {
            var extractedFiles = new LinkedList<string>();
            using var archive = ZipFile.OpenRead(zipPath);
            var archiveEntries = archive.Entries.AsEnumerable();

            // With neither list given, every entry passes this step. With one or both given, an
            // entry is kept if it matches either list.
            if (filesToExtract != null || foldersToExtract != null)
            {
                archiveEntries = archiveEntries.Where(e =>
                {
                    // Compares only the entry's file name, so a listed name is extracted from
                    // whatever folder it sits in.
                    var hasAllowedName = filesToExtract != null && filesToExtract.Contains(e.Name);

                    var isInAllowedFolder =
                        foldersToExtract != null
                        && foldersToExtract
                            .Any(f =>
                                e.FullName.StartsWith(f.Replace(@"\", @"/").TrimEnd('/') + '/'));

                    return hasAllowedName || isInAllowedFolder;
                });
            }

            if (additionalFilter != null)
            {
                // Applied on top of the name and folder filter, so an entry must pass both. The
                // filters are lazy and only run when the loop below walks the entries.
                archiveEntries = archiveEntries.Where(e => additionalFilter(e));
            }

            // The trailing separator keeps a sibling such as "C:\outside" from passing the prefix
            // test for "C:\out".
            var destinationRoot = Path.GetFullPath(string.IsNullOrEmpty(destinationPath) ? "." : destinationPath);
            if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                destinationRoot += Path.DirectorySeparatorChar;
            }

            foreach (var zipArchiveEntry in archiveEntries)
            {
                // Skips directory entries. Folders are created from the file paths instead.
                if (!string.IsNullOrEmpty(zipArchiveEntry.Name) && !zipArchiveEntry.FullName.EndsWith("/"))
                {
                    var adjustedEntryName = zipArchiveEntry.FullName.Replace("/", @"\");
                    var fullPath = Path.Combine(destinationPath, adjustedEntryName);

                    // Example: an entry "../x.txt" resolves above the root, so extraction stops
                    // with an IOException. Files already written stay on disk.
                    if (!Path.GetFullPath(fullPath).StartsWith(destinationRoot, StringComparison.Ordinal))
                    {
                        throw new IOException(
                            $"The archive entry '{zipArchiveEntry.FullName}' lies outside the destination directory.");
                    }

                    var directoryName = Path.GetDirectoryName(fullPath);
                    if (directoryName != null)
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    // Overwrites existing files.
                    zipArchiveEntry.ExtractToFile(fullPath, true);
                    // Returns names relative to the destination with backslashes, in archive
                    // order, not full paths.
                    extractedFiles.AddLast(adjustedEntryName);
                }
            }

            return extractedFiles;
        }
    }
}
