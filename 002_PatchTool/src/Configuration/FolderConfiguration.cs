/*
 * Folder settings; NpmPatcher puts npm backups under InstanceBackupPath, or under the system temp
 * folder when it is empty.
 */
namespace PatchTool.Configuration
{
    internal class FolderConfiguration
    {
        public string CustomizationTempFilesPath { get; set; }

        public string LogDirectory { get; set; }

        public string TempFrontendPatchInstallerDir { get; set; }

        public string InstanceBackupPath {get;set;}
    }
}
