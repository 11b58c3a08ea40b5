/*
 * Builds one dependency-injection container for every command from the raw arguments before the
 * command-line parser runs. The patchInstaller and rollbackInstaller verbs switch it into
 * installer mode, which means a fresh temporary folder, no database work, an empty database point
 * and a Node.js path taken from the site's components archive. Other commands, except checksum,
 * read web.config from the -p/--path site and use it for the connection, folder and Node.js
 * options. Settings come from appsettings.json overlaid by the command line, and Serilog writes to
 * a per-run folder under the executable's logs directory. Every service is a singleton, so each
 * one is created at most once per run.
 */
using PatchTool.Wrappers;
using PatchTool.Wrappers.Installer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Patch.Common.Helpers;
using PatchTool.Configuration;
using PatchTool.Services;
using PatchTool.Services.Interfaces;
using PatchTool.SqlServices.DbAccessor;
using System;
using System.IO;
using System.Linq;
using Serilog;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.MySql;
using JALMEFEN.DbServices.Points.PgSql;
using PatchTool.SqlServices;
using PatchTool.FilePatches.Base;
using PatchTool.FilePatches.Patchers;
using PatchTool.FilePatches.MergeConflictResolver;
using PatchTool.FilePatches;
using PatchTool.Helpers;
using System.IO.Compression;

namespace PatchTool
{
    internal class ServiceRegistration
    {
        public static ServiceProvider CreateServices(string[] args)
        {
            // All arguments are scanned, not just the first, and the match is case-insensitive, so
            // "PATCHINSTALLER" also selects installer mode.
            var patchingValrirexInstaller = args.Any(a => 
                a.Equals("patchInstaller", StringComparison.OrdinalIgnoreCase) || 
                a.Equals("rollbackInstaller", StringComparison.OrdinalIgnoreCase));


            var requiresWebConfig = RequiresWebConfig(args, patchingValrirexInstaller);

            // A GUID subfolder under the system temp path keeps repeated runs from sharing
            // extracted files. Outside installer mode the value stays empty, and later code treats
            // the empty string as "no temporary folder".
            var temporaryDirectory = patchingValrirexInstaller ? Path.Combine(Path.GetTempPath(), "ValrirexInstallerPatch", Guid.NewGuid().ToString()) : string.Empty;

            if (!string.IsNullOrEmpty(temporaryDirectory) && !Directory.Exists(temporaryDirectory))
            {
                Directory.CreateDirectory(temporaryDirectory);
            }

            var basePath = AppContext.BaseDirectory;
            // The command-line source is added after the JSON file, so a key given as an argument
            // overrides the same key in appsettings.json. The JSON file is not marked optional, so
            // Build throws when it is missing.
            var configuration = new ConfigurationBuilder()
                    .SetBasePath(basePath)
                    .AddJsonFile("appsettings.json")
                    .AddCommandLine(args)
                    .Build();

            // The folder name is stamped to the minute, so runs whose timestamps format the same
            // share this folder and its log.txt.
            var logDir = Directory.CreateDirectory(Path.Combine(basePath, "logs", $"run-{DateTime.Now:yyyy-MM-dd-hh-mm}")).FullName;

            // Levels and any extra sinks come from configuration. The file sink is always added on
            // top of them.
            var logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .WriteTo.File(Path.Combine(logDir, "log.txt"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            // Takes the argument right after the first exact, case-sensitive "-p" or "--path". For
            // example, ["patch","-p","C:\site"] gives "C:\site". If the flag is absent or is the
            // last argument, the result is null.
            var sitePath = args
                .SkipWhile(arg => arg != "-p" && arg != "--path")
                .Skip(1)
                .FirstOrDefault();

            JALMEFEN.WebConfig.WebConfig webConfig = null;

            // When web.config is required but no path was given, webConfig stays null and the
            // database options get empty strings. Resolving PointDbmsBase then throws, because an
            // empty provider string falls to the default case of the switch.
            if (requiresWebConfig && !string.IsNullOrEmpty(sitePath))
            {
                var webConfigPath = Path.Combine(sitePath!, "web.config");

                if (!File.Exists(webConfigPath))
                {
                    logger.Error("The web.config file not found at the specified site path: {sitePath}", sitePath);

                    throw new ArgumentException("The web.config file not found at the specified site path: " + sitePath);
                }

                webConfig = new JALMEFEN.WebConfig.WebConfig(webConfigPath);
            }

            string installerNodeJsPath = string.Empty;
            if (patchingValrirexInstaller)
            {
                // In installer mode RequiresWebConfig returns false, so webConfig is always null
                // here and the temporary folder is always set. In practice extraction therefore
                // runs whenever a site path was supplied.
                if (webConfig?.NodeJsPath == null && !string.IsNullOrEmpty(sitePath) && !string.IsNullOrEmpty(temporaryDirectory))
                {
                    installerNodeJsPath = ExtractNodeJsFromInstaller(temporaryDirectory, sitePath, logger);
                }
            }

            // The Configure lambdas capture the locals above and run only when an IOptions<T>
            // value is first read.
            var services = new ServiceCollection()
                   .Configure<ApplicationConfiguration>(configuration.GetSection("ApplicationConfiguration"))
                   .Configure<DatabaseConfiguration>(options =>
                   {
                       options.SkipDbWork = patchingValrirexInstaller;
                       // The null-conditional yields an empty string when web.config was not read.
                       options.DatabaseConnectionString = webConfig?.ConnectionString ?? string.Empty;
                       options.DatabaseProvider = webConfig?.DBProvider ?? string.Empty;
                   })
                   .Configure<FolderConfiguration>(options =>
                    {
                        options.LogDirectory = logDir;
                        options.InstanceBackupPath = webConfig?.BackupFolder ?? string.Empty;
                        // Outside installer mode the fallback temporary folder is empty, so this
                        // path is empty unless web.config supplies one.
                        options.CustomizationTempFilesPath = webConfig?.CustomizationTempFilesPath ?? temporaryDirectory;
                        options.TempFrontendPatchInstallerDir = temporaryDirectory;
                    })
                    .Configure<NodeJsConfiguration>(options =>
                    {
                        // The path stays empty when no extraction ran or the expected extracted
                        // folder was not found.
                        options.NodeJsPath = webConfig?.NodeJsPath ?? installerNodeJsPath;
                        options.NpmCachePath = webConfig?.NpmCachePath ?? string.Empty;
                        options.NpmRegistry = webConfig?.NpmRegistry ?? string.Empty;
                        options.NodeTempPath = webConfig?.NodeTempPath ?? string.Empty;
                    })
                   .AddSingleton<IConfiguration>(configuration)
                   .AddLogging(loggingBuilder =>
                   {
                       // Removing the default providers routes all ILogger<T> output through the
                       // same Serilog logger that records the startup errors above.
                       loggingBuilder.ClearProviders();
                       loggingBuilder.AddSerilog(logger);
                   })
                    .AddSingleton<DefaultFilePatcher>()
                   .AddSingleton<ValrirexPatchInstaller>()
                   .AddSingleton<ValrirexRollbackInstaller>()
                   .AddSingleton<ValrirexPatchDatabase>()
                   .AddSingleton<PointDbmsBase>(provider =>
                   {
                       // The factory runs lazily on first resolution. In installer mode it returns
                       // EmptyDbPoint without reading the database options at all.
                       if (patchingValrirexInstaller)
                       {
                           return new EmptyDbPoint();
                       }

                       var databaseConfiguration = provider.GetRequiredService<IOptions<DatabaseConfiguration>>().Value;

                       // The provider string must match one of the three literals exactly,
                       // including case and spacing. Anything else, including an empty value,
                       // throws when the service is resolved.
                       return databaseConfiguration.DatabaseProvider switch
                       {
                           "PX.Data.PXSqlDatabaseProvider, PX.Data" => new PointMsSqlServer(databaseConfiguration.DatabaseConnectionString, false, false),
                           "PX.MySql.MySqlDatabaseProvider, PX.MySql" => new PointMySql(databaseConfiguration.DatabaseConnectionString),
                           "PX.PgSql.PgSqlDatabaseProvider, PX.PgSql" => new PointPgSql(databaseConfiguration.DatabaseConnectionString),
                           _ => throw new Exception($"The following database provider is not available: {databaseConfiguration.DatabaseProvider}."),
                       };
                   })
                   .AddSingleton<FilePatcher>()
                   .AddSingleton<FrontendPatcher>()
                   .AddSingleton<NpmPatcher>()
                   .AddSingleton<SqlFilePatcher>()
                   .AddSingleton<SourcePatcher>()
                   .AddSingleton<FolderHelper>()
                   .AddSingleton<NodeJsCompiler>()
                   .AddSingleton<PxCommandlineHelper>()
                   .AddSingleton<CustomizationEngineHelper>()
                   .AddSingleton<ValrirexPatch>()
                   .AddSingleton<ValrirexRollback>()
                   .AddSingleton<ValrirexCheck>()
                   .AddSingleton<ValrirexPatchDownload>()
                   .AddSingleton<ChecksumWrapper>()
                   .AddSingleton<IPatchService, PatchService>()
                   .AddSingleton<IPdbService, PdbService>()
                   .AddSingleton<IDbAccessor, DbAccessor>()
                   .AddSingleton<ISignService, SignService>()
                   .AddSingleton<ICacheService, CacheService>()
                   .AddSingleton<IArchiveHelper, ArchiveHelper>()
                   .AddSingleton<IMergeConflictResolver, MergeConflictResolver>();

            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Returns false in installer mode. Otherwise it returns true unless the first non-empty
        /// argument that is not an option is "checksum", compared case-insensitively. For example,
        /// ["checksum","-f","a.zip"] gives false and ["patch","-p","C:\site"] gives true.
        /// </summary>
        internal static bool RequiresWebConfig(string[] args, bool patchingValrirexInstaller)
        {
            if (patchingValrirexInstaller)
            {
                return false;
            }

            return !string.Equals(args.FirstOrDefault(arg => !string.IsNullOrWhiteSpace(arg) && !arg.StartsWith("-")), "checksum", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expects exactly one file named node-v*-win-x64.zip directly in
        /// &lt;site&gt;\Data\Components. SingleOrDefault throws InvalidOperationException when more
        /// than one matches. The returned path is the folder inside the archive that carries the
        /// archive's name.
        /// </summary>
        private static string ExtractNodeJsFromInstaller(string extractDirectory, string sitePath, Serilog.Core.Logger logger)
        {
            var componentsDirectory = Path.Combine(sitePath, "Data", "Components");

            if (!Directory.Exists(componentsDirectory))
            {
                logger.Error("The Components folder was not found at the following location: {ComponentsDirectory}", componentsDirectory);

                throw new DirectoryNotFoundException("The Components folder was not found at the following location: " + componentsDirectory);
            }

            var nodeArchive = Directory
                    .GetFiles(componentsDirectory, "node-v*-win-x64.zip", SearchOption.TopDirectoryOnly)
                    .SingleOrDefault();

            if (nodeArchive == null)
            {
                logger.Error("No Node.js zip archive (*node*.zip) was found in the following folder: {ComponentsDirectory}", componentsDirectory);

                throw new FileNotFoundException("No Node.js zip archive (*node*.zip) was found in the following folder: " + componentsDirectory);
            }

            var nodeExtractDirectory = Path.Combine(extractDirectory, "nodejs");

            // Any earlier extraction target is removed because ExtractToDirectory throws when a
            // file it would write already exists.
            if (Directory.Exists(nodeExtractDirectory))
            {
                Directory.Delete(nodeExtractDirectory, true);
            }

            logger.Information("Extracting Node.js archive {NodeZip} to {ExtractPath}", nodeArchive, nodeExtractDirectory);

            ZipFile.ExtractToDirectory(nodeArchive, nodeExtractDirectory);

            var extractedDirectories = Directory.GetDirectories(nodeExtractDirectory);
            var nodeDirectoryName = Path.GetFileNameWithoutExtension(nodeArchive);
            // For an archive named node-vN-win-x64.zip, the expected result is
            // <temp>\nodejs\node-vN-win-x64, compared case-insensitively.
            var extractedDirectory = extractedDirectories.FirstOrDefault(d => Path.GetFileName(d).Equals(nodeDirectoryName, StringComparison.OrdinalIgnoreCase));

            if (extractedDirectory != null)
            {
                return extractedDirectory;
            }

            // An empty return leaves NodeJsPath empty instead of stopping the run.
            logger.Warning("The expected Node.js directory ({NodeDir}) was not found after extracting the archive. Please verify the contents of the Node.js zip file.", nodeDirectoryName);
            return string.Empty;
        }
    }
}
