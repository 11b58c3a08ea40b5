/*
 * Provides file-system helpers for the patch tool: copying single files and whole trees, computing
 * relative paths, creating and deleting folders, and finding folders whose names match a pattern.
 * DeleteDirectory first removes directory links itself, then shells out to cmd.exe for DEL and
 * rmdir. TryDeleteSubdirectories and ListDirectoriesByPattern swallow errors, so a caller gets
 * partial work instead of an exception.
 */
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace PatchTool.Helpers
{
    internal class FolderHelper
    {
        private readonly ILogger<FolderHelper> _logger;
        public FolderHelper(ILogger<FolderHelper> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Creates destDir if needed and overwrites a same-named file there.
        /// </summary>
        public void CopyFileToDirectory(string sourceFile, string destDir)
        {
            Directory.CreateDirectory(destDir);

            string destFilePath = Path.Combine(destDir, Path.GetFileName(sourceFile));
            File.Copy(sourceFile, destFilePath, true);
            _logger.LogDebug("Copied file from {srcFile} to {destFile}.", sourceFile, destFilePath);
        }

        /// <summary>
        /// Only the top-level source is checked up front. A folder that disappears mid-copy
        /// surfaces as the exception of the failing call.
        /// </summary>
        public void CopyFolderNative(string sourceDir, string destDir, bool overwrite = true)
        {
            if (!Directory.Exists(sourceDir))
                throw new DirectoryNotFoundException($"Source directory not found: {sourceDir}");

            CopyFolderRecursive(sourceDir, destDir, overwrite);
            _logger.LogInformation("Successfully copied all contents from {srcDir} to {destDir}.", sourceDir, destDir);
        }

        /// <summary>
        /// Files are copied before subfolders, recursing once per level of depth. With overwrite
        /// false, File.Copy throws on the first file that already exists.
        /// </summary>
        private void CopyFolderRecursive(string sourceDir, string destDir, bool overwrite)
        {
            Directory.CreateDirectory(destDir);

            // Copy all files
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, overwrite);
            }

            // Copy all subdirectories
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                string destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
                CopyFolderRecursive(subDir, destSubDir, overwrite);
            }
        }

        /// <summary>
        /// Example: "C:\Site\Bin\a.dll" under root "C:\Site" gives "Bin\a.dll". The trailing
        /// separator added to the root stops "C:\SiteOld\x" from matching "C:\Site". Because of it,
        /// passing the root itself as filePath throws. The comparison ignores case.
        /// </summary>
        public string GetRelativePath(string filePath, string rootPath)
        {
            string fullFilePath = Path.GetFullPath(filePath);
            string fullRootPath = Path.GetFullPath(rootPath);

            if (!fullRootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullRootPath += Path.DirectorySeparatorChar;

            if (fullFilePath.StartsWith(fullRootPath, StringComparison.OrdinalIgnoreCase))
                return fullFilePath.Substring(fullRootPath.Length);

            throw new ArgumentException($"File path '{filePath}' is not under root path '{rootPath}'");
        }

        /// <summary>
        /// Returns the full path and succeeds when the folder already exists.
        /// </summary>
        public string CreateDirectory(string path)
        {
            string fullPath = Directory.CreateDirectory(path).FullName;
            _logger.LogDebug("Created directory {path}", fullPath);
            return fullPath;
        }

        /// <summary>
        /// Returns quietly when the folder does not exist.
        /// </summary>
        public void DeleteDirectory(string path)
        {
            if (!Directory.Exists(path))
                return;

            // Links are removed first so DEL /s does not descend into their targets.
            RemoveReparsePoints(path);

            // DEL first removes the files through the tree, then rmdir removes the now-empty
            // folders. Each command blocks until cmd.exe exits, and a failure stops before the
            // next command.
            var commands = new List<string>() { "DEL /f/s/q", " rmdir /s/q" };

            foreach (var command in commands)
            {
                var result = Cli.Wrap("cmd.exe")
                    .WithArguments($"/c {command} \"{path}\"")
                    .ExecuteBufferedAsync()
                    .Task
                    .Result;

                if (result.ExitCode != 0)
                {
                    throw new Exception($"Failed to delete directory {path} with command {command}. Exit code: {result.ExitCode}");
                }
            }
            _logger.LogDebug("Deleted directory {path}", path);
        }

        /// <summary>
        /// A linked subfolder is deleted non-recursively, which removes only the link and leaves
        /// its target alone. Ordinary subfolders are walked further.
        /// </summary>
        private static void RemoveReparsePoints(string path)
        {
            foreach (string dir in Directory.GetDirectories(path))
            {
                if (new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint))
                    Directory.Delete(dir);
                else
                    RemoveReparsePoints(dir);
            }
        }

        /// <summary>
        /// Best-effort deletion of every subdirectory of the specified directory.
        /// </summary>
        public void TryDeleteSubdirectories(string path)
        {
            // Each subfolder is deleted on its own. A failure is logged at debug level and the
            // next one is tried. Files directly under path are left in place.
            if (!Directory.Exists(path))
                return;

            foreach (var directory in Directory.GetDirectories(path))
            {
                try
                {
                    Directory.Delete(directory, recursive: true);
                    _logger.LogDebug("Deleted directory {path}", directory);
                }
                catch (Exception e)
                {
                    _logger.LogDebug(e, "Failed to delete directory {path}, skipping it.", directory);
                }
            }
        }

        /// <summary>
        /// The regex is tested against each folder's name only, not its full path. A match is added
        /// before its own descendants, and the search still descends into it. So with a pattern of
        /// "^node_modules$", nested node_modules folders appear after their parents. Errors are
        /// ignored per level, so an unreadable folder contributes nothing and the results gathered
        /// so far are still returned.
        /// </summary>
        public IEnumerable<string> ListDirectoriesByPattern(string rootDir, Regex pattern)
        {
            LinkedList<string> result = new LinkedList<string>();

            try
            {
                foreach (string directory in Directory.GetDirectories(rootDir))
                {
                    string dirName = Path.GetFileName(directory);

                    if (pattern.IsMatch(dirName))
                    {
                        result.AddLast(directory);
                        _logger.LogInformation("Matched directory: {directory}", directory);
                    }

                    foreach (string dir in ListDirectoriesByPattern(directory, pattern))
                    {
                        result.AddLast(dir);
                    }
                }
            }
            catch
            {
                // explicit ignore
            }

            return result;
        }
    }
}
