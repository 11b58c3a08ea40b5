/*
 * Rollback counterpart of the wizard patch. It requires an explicit backup ZIP, redirects SitePath
 * to the Files subfolder, and sets PatchInstaller. With that flag set, ValrirexRollback skips the
 * database rollback and the patch-history entry, and resolves installer folders one level above
 * Files.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Patch.Common;
using PatchTool.CommandLineOptions;
using PatchTool.CommandLineOptions.Installer;
using PatchTool.Configuration;
using PatchTool.FilePatches;
using PatchTool.FilePatches.Patchers;
using PatchTool.SqlServices.DbAccessor;
using JALMEFEN.WebConfig;

namespace PatchTool.Wrappers.Installer
{
    internal class ValrirexRollbackInstaller : ValrirexRollback
    {
        public ValrirexRollbackInstaller(
        FilePatcher filePatcher,
        ILogger<ValrirexRollbackInstaller> logger,
        IOptions<ApplicationConfiguration> configuration,
        IDbAccessor dbAccessor) : base(filePatcher, logger, configuration, dbAccessor)
        {
        }

        public override int Process(ValrirexRollbackOption options)
        {
            // Because the ZIP is required here, the base class never searches the web.config
            // backup folder for the wizard. It also never deletes the archive afterwards, since it
            // deletes only archives it located itself.
            if (string.IsNullOrEmpty(options.ZipPath))
            {
                _logger.LogError("When uninstalling a patch from the Valrirex ERP Configuration wizard, you need to provide the path to the ZIP file for the backup by using an argument.");
                return 1;
            }

            // "C:\Site" becomes "C:\Site\Files", while a path already ending in "Files" is left
            // unchanged.
            options.SitePath = options.SitePath.EndsWith("Files") ? options.SitePath : Path.Combine(options.SitePath, "Files");
            options.PatchInstaller = true;

            _logger.LogInformation("Starting the rollback of the Valrirex ERP Configuration wizard.");
            var code = base.Process(options);
            _logger.LogInformation("Finished the rollback of the Valrirex ERP Configuration wizard.");
            return code;
        }

    }
}
