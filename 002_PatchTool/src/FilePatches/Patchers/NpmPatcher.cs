/*
 * Finds which of two known npm projects under App_Data a patch touches, then backs them up,
 * rebuilds them, and can restore them. Updated file paths are matched by case-insensitive prefix
 * against the site-relative project folders, so they must be site-relative and use backslashes.
 * BackupProjects returns a fresh folder that RestoreProjects later reads back. RunNpmBuild runs
 * each touched project's npm actions in their configured order.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PatchTool.Configuration;
using PatchTool.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PatchTool.FilePatches.Patchers
{
    internal class NpmPatcher
    {
        private readonly IDictionary<string, Action<string, string>[]> _npmProjectBuildSettings;
        private readonly NodeJsCompiler _nodeJsCompiler;
        private readonly FolderConfiguration _folderConfiguration;
        private readonly FolderHelper _folderHelper;
        private readonly ILogger<NpmPatcher> _log;

        public NpmPatcher(
            NodeJsCompiler nodeJsCompiler,
            FolderHelper folderHelper,
            IOptions<FolderConfiguration> folderConfiguration,
            ILogger<NpmPatcher> log)
        {
            _nodeJsCompiler = nodeJsCompiler;
            _folderHelper = folderHelper;
            _folderConfiguration = folderConfiguration.Value;
            _log = log;

            // Keys are site-relative folders. Values are NodeJsCompiler actions run in array
            // order, so TsGeneration runs NpmCI before NpmRunBuild.
            _npmProjectBuildSettings = new Dictionary<string, Action<string, string>[]>
            {
                { @"App_Data\HtmlMerger", new Action<string, string>[]
                    {
                        _nodeJsCompiler.NpmCI
                    }
                },
                { @"App_Data\TsGeneration", new Action<string, string>[]
                    {
                        _nodeJsCompiler.NpmCI,
                        _nodeJsCompiler.NpmRunBuild
                    }
                }
            };
        }

        public bool IsNpmProject(string filePath)
        {
            // Case-insensitive prefix test against each key: "app_data\htmlmerger\package.json"
            // matches, but a path that starts with the site folder does not.
            return _npmProjectBuildSettings.Keys.Any(k => filePath.StartsWith(k, StringComparison.OrdinalIgnoreCase));
        }

        public string BackupProjects(string sitePath, IEnumerable<string> updatedFiles)
        {
            // run in order to back up npm projects that should be rebuilt only
            IEnumerable<string> updatedProjects = getUpdatedProjects(updatedFiles);

            string backupRoot = _folderConfiguration.InstanceBackupPath;
            // Each call gets a new GUID-named folder, which keeps backups from separate runs
            // apart; an empty InstanceBackupPath falls back to the system temp folder.
            string backupDirectory = Path.Combine(String.IsNullOrEmpty(backupRoot) ? Path.GetTempPath() : backupRoot, $"npm_backup_{Guid.NewGuid()}");

            foreach (string npmProject in updatedProjects)
            {
                string projectDirectory = Path.Combine(sitePath, npmProject);
                // The backup keeps the site-relative layout, which RestoreProjects relies on to
                // map each backup folder back into the site.
                string projectBackupDirectory = Path.Combine(backupDirectory, npmProject);

                _log.LogInformation("Backing up npm project: {projectDir} ...", npmProject);

                // Copy the project directory to the backup location, preserving structure
                _folderHelper.CopyFolderNative(projectDirectory, projectBackupDirectory, true);
            }

            // The path is returned even when no project matched and nothing was copied.
            return backupDirectory;
        }

        public void RestoreProjects(string sitePath, string backupFolder)
        {
            // Only known projects whose folder exists in the backup are restored, so a backup that
            // holds one project restores just that one.
            foreach (string projectBackupDirectory in _npmProjectBuildSettings.Keys.Select(k => Path.Combine(backupFolder, k)).Where(d => Directory.Exists(d)))
            {
                // Taking the path relative to the backup folder recovers the project's
                // site-relative key.
                string relativePath = _folderHelper.GetRelativePath(projectBackupDirectory, backupFolder);
                string projectDirectory = Path.Combine(sitePath, relativePath);

                _log.LogInformation("Restoring npm project from backup: {projectDir} ...", projectDirectory);

                // Clean the current project directory before restoring to avoid leftover files
                _folderHelper.DeleteDirectory(projectDirectory);
                _folderHelper.CopyFolderNative(projectBackupDirectory, projectDirectory, true);
            }
        }

        // Run npm build commands for projects affected by the update
        public void RunNpmBuild(string sitePath, IEnumerable<string> updatedFiles)
        {
            // run in order to rebuild npm projects that have been rebuild in case of update only
            IEnumerable<string> updatedProjects = getUpdatedProjects(updatedFiles);

            foreach (string npmProject in updatedProjects)
            {
                string npmProjectPath = Path.Combine(sitePath, npmProject);
                _log.LogInformation("Running npm commands for the {npmProject} project ...", npmProjectPath);

                // The key always exists because getUpdatedProjects yields only dictionary keys;
                // each action gets the site path and the project's full path.
                foreach (Action<string, string> action in _npmProjectBuildSettings[npmProject])
                {
                    action(sitePath, npmProjectPath);
                }
            }
        }

        private IEnumerable<string> getUpdatedProjects(IEnumerable<string> updatedFiles)
        {
            // Lazy query that is re-evaluated on each enumeration; a project counts as updated
            // when any file path starts with its key.
            return _npmProjectBuildSettings
                .Where(kvp => updatedFiles.Any(f => f.StartsWith(kvp.Key, StringComparison.OrdinalIgnoreCase)))
                .Select(kvp => kvp.Key);
        }
    }
}
