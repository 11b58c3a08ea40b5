/*
 * Copies patched .cs and .xml files from a patch folder into the site, limited to files under
 * App_Data\CodeRepository. The patch folder holds one subfolder per extension, and its inner
 * layout mirrors the site, so a file's path relative to that subfolder is its site-relative
 * target. GetFilesForBackup lists the existing site files that Patch would overwrite, so callers
 * can back them up first.
 */
using Microsoft.Extensions.Logging;
using PatchTool.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PatchTool.FilePatches.Patchers
{
    internal class SourcePatcher
    {
        private const string APP_DATA_DIR_NAME = "App_Data";
        private const string CODE_REPO_DIR_NAME = "CodeRepository";
        /// <summary>
        /// Each extension is also the name of its subfolder under the patch root.
        /// </summary>
        private static readonly string[] _sourceFileExtensions = new[] { "cs", "xml" };

        private readonly FolderHelper _folderHelper;
        private readonly ILogger<SourcePatcher> _logger;

        public SourcePatcher(
            FolderHelper folderHelper,
            ILogger<SourcePatcher> logger)
        {
            _folderHelper = folderHelper;
            _logger = logger;
        }

        public IEnumerable<string> GetFilesForBackup(string sitePath, string patchRootDirectory)
        {
            // Both public methods check both folders first, so a bad path fails before any file is
            // touched.
            if (!Directory.Exists(sitePath))
            {
                throw new DirectoryNotFoundException($"The site path directory '{sitePath}' does not exist.");
            }

            if (!Directory.Exists(patchRootDirectory))
            {
                throw new DirectoryNotFoundException($"The patch root directory '{patchRootDirectory}' does not exist.");
            }

            // Only targets that already exist are kept; files the patch would newly create are
            // left out.
            return _sourceFileExtensions
                .SelectMany(e => getPatchedFilesForExtension(sitePath, patchRootDirectory, e))
                .Select(f => Path.Combine(sitePath, f.patchedFile))
                .Where(f => File.Exists(f));
        }

        public void Patch(string sitePath, string patchRootDirectory)
        {
            if (!Directory.Exists(sitePath))
            {
                throw new DirectoryNotFoundException($"The site path directory '{sitePath}' does not exist.");
            }

            if (!Directory.Exists(patchRootDirectory))
            {
                throw new DirectoryNotFoundException($"The patch root directory '{patchRootDirectory}' does not exist.");
            }

            foreach (string ext in _sourceFileExtensions)
            {
                _logger.LogInformation("Patching *.{ext} files ...", ext);

                foreach((string sourceFile, string patchedFile) in getPatchedFilesForExtension(sitePath, patchRootDirectory, ext))
                {
                    // Example: patchRoot\cs\App_Data\CodeRepository\X.cs targets
                    // sitePath\App_Data\CodeRepository\X.cs.
                    string targetFile = Path.Combine(sitePath, patchedFile);

                    string targetDirectory = Path.GetDirectoryName(targetFile);
                    // The folder is created first because File.Copy does not create missing
                    // folders.
                    if (!Directory.Exists(targetDirectory))
                    {
                        _folderHelper.CreateDirectory(targetDirectory);
                    }

                    _logger.LogInformation("Patching file {file} ...", targetFile);
                    // This overwrites any existing file with no merging.
                    File.Copy(sourceFile, targetFile, true);
                }
            }
        }

        private IEnumerable<(string sourceFile, string patchedFile)> getPatchedFilesForExtension(
            string sitePath,
            string patchRootDirectory,
            string extension)
        {
            // Used only to derive the relative path App_Data\CodeRepository for the filter below.
            string codeRepoDir = Path.Combine(sitePath, APP_DATA_DIR_NAME, CODE_REPO_DIR_NAME);
            string extensionRootDir = Path.Combine(patchRootDirectory, extension);

            if (!Directory.Exists(extensionRootDir))
            {
                // A missing extension subfolder means there are no files of that type; it is not
                // an error.
                return Enumerable.Empty<(string sourceFile, string patchedFile)>();
            }

            string codeRepoRelativePath = _folderHelper.GetRelativePath(codeRepoDir, sitePath);
            
            return Directory
                .EnumerateFiles(extensionRootDir, $"*.{extension}", SearchOption.AllDirectories)
                .Where(f => f.IndexOf(codeRepoRelativePath, StringComparison.InvariantCultureIgnoreCase) >= 0)
                .Select(f => (f, _folderHelper.GetRelativePath(f, extensionRootDir)));
        }
    }
}
