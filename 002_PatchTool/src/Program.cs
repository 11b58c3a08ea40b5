/*
 * Normalises the argument list, builds the service container from it, logs the assembly version
 * and passes the parsed verb to the matching wrapper, whose Process result becomes the exit code.
 * When the arguments begin with an option, the patch verb is prepended first, so the container and
 * the parser both see the same rewritten list.
 */
using CommandLine;
using PatchTool.CommandLineOptions;
using PatchTool.CommandLineOptions.Installer;
using PatchTool.Wrappers;
using PatchTool.Wrappers.Installer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace PatchTool
{
    class Program
    {
        static int Main(string[] args)
        {
            // When the first argument is an option, e.g. "-p C:\site", there is no verb and
            // parsing would fail, so "patch" is put in front to make it the default command. A
            // first option whose text contains help or version is left as it is, so the parser can
            // print its own help or version output.
            if (args is { Length: > 0 } && args[0].StartsWith("-"))
            {
                var firstOption = args[0];
                if (!(firstOption.Contains("help") || firstOption.Contains("version")))
                {
                    args = new[] { "patch" }.Concat(args).ToArray();
                }
            }

            // The container is built before parsing. The using declaration disposes it when Main
            // returns, together with the disposable singletons it created.
            using var services = ServiceRegistration.CreateServices(args);

            var parser = new Parser(config =>
            {
                config.HelpWriter = Console.Out;
                // Unknown arguments are ignored, so extra arguments, such as those the
                // configuration builder also reads, do not make parsing fail.
                config.IgnoreUnknownArguments = true;
                config.CaseSensitive = false;
                config.CaseInsensitiveEnumValues = true;
            });

            services.GetRequiredService<ILogger<ValrirexPatch>>().LogInformation("PatchTool version: {br}.", Assembly.GetExecutingAssembly().GetName().Version);

            // Each parsed verb type resolves its own singleton wrapper. Any parse failure,
            // including a help or version request, maps to exit code 1.
            return parser.ParseArguments<ValrirexPatchInstallerOptions,
                                            ValrirexPatchDatabaseOptions,
                                            ValrirexPatchOptions,
                                            ValrirexRollbackInstallerOptions,
                                            ValrirexRollbackOption,
                                            ChecksumOptions,
                                            ValrirexCheckOption,
                                            ValrirexPatchDownloadOptions>(args)
                        .MapResult(
                        (ValrirexPatchInstallerOptions options) => services.GetRequiredService<ValrirexPatchInstaller>().Process(options),
                                (ValrirexPatchDatabaseOptions options) => services.GetRequiredService<ValrirexPatchDatabase>().Process(options),
                                (ValrirexPatchOptions options) => services.GetRequiredService<ValrirexPatch>().Process(options),
                                (ChecksumOptions options) => services.GetRequiredService<ChecksumWrapper>().Process(options),
                                (ValrirexRollbackInstallerOptions options) => services.GetRequiredService<ValrirexRollbackInstaller>().Process(options),
                                (ValrirexRollbackOption options) => services.GetRequiredService<ValrirexRollback>().Process(options),
                                (ValrirexCheckOption options) => services.GetRequiredService<ValrirexCheck>().Process(options),
                                (ValrirexPatchDownloadOptions options) => services.GetRequiredService<ValrirexPatchDownload>().Process(options),
                                errors => 1);
        }
    }
}
