/*
 * Runs the normal ValrirexPatch flow against the Configuration wizard. It requires a backup ZIP
 * path, points SitePath at the Files subfolder, and marks the options as installer mode. It also
 * overlays the installer-specific file-extension rules onto the shared configuration, then hands
 * off to the base Process and passes its exit code through unchanged.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PatchTool.CommandLineOptions;
using PatchTool.Configuration;
using PatchTool.FilePatches;
using PatchTool.Services.Interfaces;
using PatchTool.SqlServices.DbAccessor;
using System.IO;

namespace PatchTool.Wrappers.Installer
{
    internal class ValrirexPatchInstaller : ValrirexPatch
    {
        public ValrirexPatchInstaller(FilePatcher filePatcher,
           ISignService signService,
           IPatchService patchService,
           IPdbService pdbService,
           IOptions<ApplicationConfiguration> configuration,
           ILogger<ValrirexPatchInstaller> logger,
           IDbAccessor dbAccessor,
           ICacheService cacheService,
           IOptions<DatabaseConfiguration> databaseConfiguration) : base(filePatcher,
           signService,
           patchService, pdbService, configuration, logger, dbAccessor, cacheService, databaseConfiguration)
        {
        }

        public override int Process(ValrirexPatchOptions options)
        {
            if (string.IsNullOrEmpty(options.ZipPath))
            {
                _logger.LogError("When patching the Valrirex ERP Configuration wizard, you need to provide the path to the ZIP file for the backup by using an argument.");
                return 1;
            }

            // "C:\Site" becomes "C:\Site\Files", and a path already ending in "Files" is kept. The
            // check is case-sensitive, so "C:\Site\files" would still get "Files" appended.
            options.SitePath = options.SitePath.EndsWith("Files") ? options.SitePath : Path.Combine(options.SitePath, "Files");
            options.PatchInstaller = true;

            // This changes the shared configuration object in place: an installer rule replaces a
            // rule with the same key or is added as a new one. Anything that reads FileExtensions
            // later in the same process sees the installer rules.
            foreach (var extensionRule in _configuration.PatchInstallerFileExtensions)
            {
                if (_configuration.FileExtensions.ContainsKey(extensionRule.Key))
                {
                    // Replace the existing extension configuration with the one specific for the Valrirex ERP Configuration wizard patching
                    _configuration.FileExtensions[extensionRule.Key] = extensionRule.Value;
                }
                else
                {
                    _configuration.FileExtensions.Add(extensionRule.Key, extensionRule.Value);
                }
            }

            _logger.LogInformation("Starting the patching of the Valrirex ERP Configuration wizard.");
            var code = base.Process(options);
            _logger.LogInformation("Finished the patching of the Valrirex ERP Configuration wizard.");
            return code;
        }
    }
}
