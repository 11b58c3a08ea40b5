/*
 * Shared arguments for verbs that act on a site or Configuration wizard folder: a required site
 * path, optional backup and patch ZIP paths, and a force flag. The site path is normalized when it
 * is assigned, and the Bin and App_Data paths are derived from it on each read.
 */
using System.IO;
using CommandLine;

namespace PatchTool.CommandLineOptions
{
    internal class ValrirexBaseOptions
    {
        private string _sitePath;

        public string BinPath => Path.Combine(SitePath, "Bin");
        public string AppDataPath => Path.Combine(SitePath, "App_Data");

        [Option('p', "path", Required = true, HelpText = "The path to the website folder or the path to the Valrirex ERP Configuration wizard's folder.")]
        public string SitePath
        {
            get => _sitePath;
            // Normalizing here means every later Path.Combine sees one separator style and no
            // trailing separator.
            set => _sitePath = normalizePath(value);
        }

        [Option('z', "zip", Required = false, HelpText = "The path to the ZIP file with the backup.")]
        public virtual string ZipPath { get; set; }

        [Option('a', "archive", Required = false, HelpText = "The path to the ZIP file with the patch.")]
        public virtual string PatchArchivePath { get; set; }

        [Option('f', "force", Required = false, HelpText = "Force the operation. This option will override any file hash checks and proceed with the operation.")]
        public virtual bool Force { get; set; }
        /// <summary>
        /// This property has no Option attribute, so the parser never sets it; only code can set
        /// it.
        /// </summary>
        public bool PatchInstaller { get; set; }

        /// <summary>
        /// Indicates whether the database should be patched when applying a new patch to the
        /// Configuration wizard instance, assuming the previous patch has already been applied.
        /// </summary>
        public bool OemPatchingExistingPatchAlreadyApplied { get; set; }

        /// <summary>
        /// Example on Windows: "C:/site/" becomes "C:\site". All trailing separators are trimmed,
        /// and null or empty input is returned as is.
        /// </summary>
        private static string normalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            return path
                .Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar)
                .TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
