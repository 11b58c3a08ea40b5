/*
 * Routes each patch operation to the specialised patcher that handles it, so callers work through
 * one object. For ordinary files, PatchFile checks the file extension against the configured
 * FileExtensions and creates the target folder. It then hands the three paths to the default
 * patcher. SQL files take their own path through PatchSql and RollbackSql. RollbackSql reads the
 * SqlPatched state of the same injected SqlFilePatcher, so what it does depends on whether
 * PatchSql ran on that instance. RollbackNewFiles undoes file additions using a new_files.txt list
 * kept in the backup directory.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PatchTool.Configuration;
using PatchTool.FilePatches.Base;
using PatchTool.FilePatches.Patchers;
using PatchTool.Helpers;

namespace PatchTool.FilePatches
{
    internal class FilePatcher
    {
        private readonly DefaultFilePatcher _defaultFilePatcher;
        private readonly SqlFilePatcher _sqlFilePatcher;
        private readonly FrontendPatcher _frontendPatcher;
        private readonly SourcePatcher _sourcePatcher;
        private readonly NpmPatcher _npmPatcher;
        private readonly PxCommandlineHelper _pxCommandlineHelper;
        private readonly ApplicationConfiguration _configuration;
        private readonly ILogger<FilePatcher> _logger;

        public FilePatcher(DefaultFilePatcher defaultFilePatcher, SqlFilePatcher sqlFilePatcher, FrontendPatcher frontendPatcher,
            PxCommandlineHelper pxCommandlineHelper, SourcePatcher sourcePatcher, NpmPatcher npmPatcher, IOptions<ApplicationConfiguration> configuration, ILogger<FilePatcher> logger)
        {
            _defaultFilePatcher = defaultFilePatcher;
            _sqlFilePatcher = sqlFilePatcher;
            _pxCommandlineHelper = pxCommandlineHelper;
            _configuration = configuration.Value;
            _frontendPatcher = frontendPatcher;
            _sourcePatcher = sourcePatcher;
            _npmPatcher = npmPatcher;
            _logger = logger;
        }

        public void PatchFile(string sourceFilePath, string commonAncestorFilePath, string patchFilePath, bool patchInstaller = false)
        {
            // Without patchInstaller, a SQL patch file is returned from untouched, because SQL
            // goes through PatchSql instead. The check is case-sensitive, so a name ending in
            // ".SQL" goes on to the extension lookup.
            if (patchFilePath.EndsWith(".sql") && !patchInstaller)
            {
                return;
            }

            // Takes the first configured extension key that the path ends with, in the enumeration
            // order of FileExtensions. Both ".js" and ".min.js" would match "app.min.js", so that
            // order decides which settings apply.
            var patchSettings = _configuration.FileExtensions.Where(x => patchFilePath.EndsWith(x.Key)).Select(x => x.Value).FirstOrDefault();

            // No configured key matched the path, so this file type has no patch settings at all.
            if (patchSettings == null)
            {
                throw new NotImplementedException($"The patching process for the {patchFilePath} file type has not been implemented.");
            }

            // The extension is configured but its UseDefaultFilePatcher flag is off. This is
            // reported with a plain Exception, unlike the unconfigured case above.
            if (!patchSettings.UseDefaultFilePatcher)
            {
                throw new Exception($"The default patching process for the {patchFilePath} file type has not been activated.");
            }

            // GetDirectoryName gives null for a root path and an empty string for a bare file
            // name. Only a real folder is created, so the default patcher can write a file that is
            // new to the site.
            string directoryPath = Path.GetDirectoryName(sourceFilePath);
            if (!string.IsNullOrEmpty(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            _defaultFilePatcher.PatchFile(sourceFilePath, commonAncestorFilePath, patchFilePath);
        }

        public void PatchSql(string sqlPatchFilePath)
        {
            // Only the patch path is used for SQL. The source and common-ancestor paths are passed
            // as null.
            _sqlFilePatcher.PatchFile(sourceFilePath: null, commonAncestorFilePath: null, sqlPatchFilePath);
        }

        /// <summary>
        /// Rolls back the SQL scripts contained in the SQL patch.
        /// </summary>
        /// <param name="sqlPatchFilePath">Path to the SQL patch file.</param>
        /// <param name="sqlRollbackFilePath">Path to the SQL rollback file.</param>
        /// <param name="forceRollback">
        /// When <see langword="false"/>, the rollback is skipped if the SQL patch was not actually
        /// applied to the database during the patching process.
        /// </param>
        public void RollbackSql(string sqlPatchFilePath, string sqlRollbackFilePath, bool forceRollback = false)
        {
            // SqlPatched is read from the shared SqlFilePatcher, so without forceRollback a
            // rollback happens only after a PatchSql on that instance has set it.
            if (forceRollback || _sqlFilePatcher.SqlPatched)
            {
                _sqlFilePatcher.Rollback(sqlPatchFilePath, sqlRollbackFilePath);
            }
            else
            {
                _logger.LogInformation("Skipping the database rollback because the database was not patched during the patching.");
            }
        }
        public void PatchFrontend(string sitePath, string patchDir)
        {
            _frontendPatcher.Patch(sitePath, patchDir);
        }

        public void RepublishUICustomization(string sitePath)
        {
            _frontendPatcher.RepublishUICustomization(sitePath);
        }

        public bool FolderContainsUiPatch(string patchDir)
        {
            return _frontendPatcher.FolderContainsUiPatch(patchDir);
        }

        public bool IsUiFile(string relativePath)
        {
            return _frontendPatcher.IsUiFile(relativePath);
        }

        public bool IsUiGeneratedFile(string relativePath)
        {
            return _frontendPatcher.IsUiGeneratedFile(relativePath);
        }

        public void RunAspxUpdate(string sitePath, string customizationPublishedDoc, IEnumerable<string> updatedAspxFiles)
        {
            // replaceOriginalPages is always false here, so pages go through UpdatePages without
            // the /replace switch.
            _pxCommandlineHelper.RunAspxUpdate(sitePath, customizationPublishedDoc, replaceOriginalPages: false, updatedAspxFiles);
        }

        public void PatchSources(string sitePath, string patchRootDir)
        {
            _sourcePatcher.Patch(sitePath, patchRootDir);
        }

        public bool IsKnownNpmProjectFile(string filePath)
        {
            return _npmPatcher.IsNpmProject(filePath);
        }

        /// <summary>
        /// The string returned by BackupProjects is passed through unchanged.
        /// </summary>
        public string BackupNpm(string sitePath, IEnumerable<string> updatedFiles)
        {
            return _npmPatcher.BackupProjects(sitePath, updatedFiles);
        }

        public void PatchNpm(string sitePath, IEnumerable<string> updatedFiles)
        {
            _npmPatcher.RunNpmBuild(sitePath, updatedFiles);
        }

        public void RestoreNpm(string sitePath, string backupRoot)
        {
            _npmPatcher.RestoreProjects(sitePath, backupRoot);
        }

        public IEnumerable<string> GetSourceFilesForBackup(string sitePath, string patchRootDir)
        {
            return _sourcePatcher.GetFilesForBackup(sitePath, patchRootDir);
        }

        /// <summary>
        /// new_files.txt holds one path per line, relative to sitePath. Blank lines and files that
        /// no longer exist are skipped. If the list file is missing, nothing is deleted. Only files
        /// are removed; folders created for them stay.
        /// </summary>
        public void RollbackNewFiles(string backupFilesDirectory, string sitePath)
        {
            string filePath = Path.Combine(backupFilesDirectory, "new_files.txt");
            if (File.Exists(filePath))
            {
                _logger.LogInformation("Processing rollback for new files: {br}", filePath);
                var lines = File.ReadAllLines(filePath);

                foreach (var relativeFilePath in lines)
                {
                    if (!string.IsNullOrWhiteSpace(relativeFilePath))
                    {
                        string newFileFullPath = Path.Combine(sitePath, relativeFilePath);
                        _logger.LogInformation("Processing the following rollback file: {br}", newFileFullPath);

                        if (File.Exists(newFileFullPath))
                        {
                            _logger.LogInformation("Deleting new file during rollback: {NewFileFullPath}", newFileFullPath);
                            File.Delete(newFileFullPath);
                        }
                    }
                }
            }
        }
    }
}
