/*
 * Settings objects read through IOptions. Each per-extension entry maps an extension key to search
 * and apply locations and to a flag for the default file patcher.
 */
using System.Collections.Generic;

namespace PatchTool.Configuration
{
    internal class ApplicationConfiguration
    {
        public string PatcherName { get; set; }

        public string MetaFile { get; set; }

        public string BaseUrl { get; set; }

        public string BasePdbUrl { get; set; }

        /// <summary>
        /// When this is false, MergeConflictResolver returns an empty string instead of conflict
        /// markers.
        /// </summary>
        public bool DefaultMergeEnabled { get; set; }

        public Dictionary<string, ExtensionConfiguration> FileExtensions { get; set; }

        public List<string> PatchInstallerFolders { get; set; }
        public Dictionary<string, ExtensionConfiguration> PatchInstallerFileExtensions { get; set; }
    }

    public class ExtensionConfiguration
    {
        public List<string> SearchFileLocation { get; set; }

        public List<string> ApplyPatchToLocation { get; set; }

        public bool UseDefaultFilePatcher { get; set; }
    }
}
