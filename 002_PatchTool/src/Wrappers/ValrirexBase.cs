/*
 * Base for the command wrappers; each subclass handles one options type T through Process and
 * shares the application configuration, logger and patch service set in the constructor. Its
 * helpers check a zip path, read a file's version through PowerShell, and locate the site files
 * that a patch entry maps to. They also parse a patch number out of a display version and ask the
 * patch server whether a patch is available.
 */
using PatchTool.Configuration;
using PatchTool.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PatchTool.CommandLineOptions;
using System.Diagnostics;
using Patch.Common;
using System.IO;
using System.Net;
using System.Net.Http;

namespace PatchTool.Wrappers
{
    internal abstract class ValrirexBase<T> where T : class
    {
        protected readonly ApplicationConfiguration _configuration;

        protected readonly ILogger<ValrirexBase<T>> _logger;

        protected readonly IPatchService _patchService;

        /// <summary>
        /// Because the field is static in a generic class, each closed ValrirexBase&lt;T&gt; type
        /// gets its own set. Lookups are case-sensitive.
        /// </summary>
        protected static readonly ISet<string> _dllExtensions = new HashSet<string> { ".dll", ".sig" };

        public ValrirexBase(IPatchService patchService, IOptions<ApplicationConfiguration> configuration, ILogger<ValrirexBase<T>> logger)
        {
            _logger = logger;
            _configuration = configuration.Value;
            _patchService = patchService;
        }

        public abstract int Process(T options);

        /// <summary>
        /// A null or empty path is accepted as "no archive". Otherwise the extension check ignores
        /// case, so "p.ZIP" passes and "p.7z" throws.
        /// </summary>
        protected virtual void VerifyZipPath(string zipPath)
        {
            if (string.IsNullOrEmpty(zipPath))
            {
                return;
            }
            if (!zipPath.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ArgumentException("The target file must have the .zip extension.");
            }
        }

        protected virtual string GetVersion(string file)
        {
            // Single quotes are doubled to stay valid inside the PowerShell single-quoted literal.
            // For example, C:\a'b.dll becomes 'C:\a''b.dll'.
            var escapedFile = file?.Replace("'", "''");
            var powershellCommand = $"(Get-Item '{escapedFile}').VersionInfo.FileVersion";

            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-Command \"{powershellCommand}\"", 
                UseShellExecute = false,
                RedirectStandardOutput = true
            };

            using var process = new Process();

            process.StartInfo = startInfo;

            process.Start();

            // The whole standard output is read and trimmed, which drops the trailing newline
            // PowerShell prints.
            return process.StandardOutput.ReadToEnd().Trim();
        }

        protected virtual HashSet<string> GetFilePath(ValrirexPatchOptions options, Dictionary<string, List<string>> fileExtensionsPathLocations, PatchFileBase patchedFile, IEnumerable<string> excludePaths = null, bool patchOperationCall = false)
        {

            var sitePath = options.SitePath;

            var result = new HashSet<string>();

            // The longest matching key wins. For a.aspx.cs with keys ".cs" and ".aspx.cs", the key
            // ".aspx.cs" is chosen. When nothing matches, FirstOrDefault yields a default pair
            // whose Key is null.
            var extensionPath = fileExtensionsPathLocations
                                        .Where(k => patchedFile.Name.EndsWith(k.Key))
                                        .OrderByDescending(k => k.Key.Length)
                                        .FirstOrDefault().Key;

            // Files under installer folders are reported as not found unless the installer command
            // is running, and an empty set is returned.
            if (!options.PatchInstaller && _configuration.PatchInstallerFolders.Any(f => patchedFile.RelativePath.StartsWith(f)))
            {
                _logger.LogWarning("The search for the {fileName} file has been skipped because the patchInstaller command is not being executed.", patchedFile.RelativePath);
                return result;
            }

            // Without a mapped location the file is assumed to live in the site's Bin folder, and
            // its existence is not checked.
            if (extensionPath == null || !fileExtensionsPathLocations[extensionPath].Any())
            {
                result.Add(Path.Combine(sitePath, "Bin", patchedFile.Name));

                return result;
            }

            // Each location is tried in three steps: the relative path from the site root, the
            // name directly in the location folder, then a recursive search. The first check does
            // not depend on the location, so duplicate hits collapse in the HashSet.
            foreach (var location in fileExtensionsPathLocations[extensionPath])
            {
                var fullPath = Path.Combine(sitePath, location);
                var pathToFile = Path.Combine(sitePath, patchedFile.RelativePath);
                var pathToFileInFolder = Path.Combine(fullPath, patchedFile.Name);

                if (File.Exists(pathToFile))
                {
                    result.Add(pathToFile);
                }
                else if (File.Exists(pathToFileInFolder))
                {
                    result.Add(pathToFileInFolder);
                }
                else if (Directory.Exists(fullPath))
                {
                    var foundFiles = Directory.EnumerateFiles(fullPath, patchedFile.Name, SearchOption.AllDirectories);
                    if (foundFiles != null && foundFiles.Any())
                    {
                        // Pages keep every match, since the same page name can sit in several
                        // folders. Other files drop excluded prefixes and must end with the full
                        // relative path. For example, with Bin\x.dll, C:\site\Bin\x.dll is kept
                        // and C:\site\Other\x.dll is not.
                        if (patchedFile.Name.EndsWith(".aspx") || patchedFile.Name.EndsWith(".aspx.cs"))
                        {
                            result.UnionWith(foundFiles);
                        }
                        else
                        {
                            if (excludePaths != null && excludePaths.Any())
                            {
                                foundFiles = foundFiles.Where(f => !excludePaths.Any(e => f.StartsWith(e, StringComparison.InvariantCultureIgnoreCase)));
                            }
                            foundFiles = foundFiles.Where(f => f.EndsWith(patchedFile.RelativePath));
                            result.UnionWith(foundFiles);
                        }
                    }
                }
            }

            if (!result.Any())
            {
                // For a patch operation the intended target is returned even though it does not
                // exist, so the file can be created there. Installer-folder files go one level
                // above the site folder.
                if (patchOperationCall)
                {
                    if (options.PatchInstaller && _configuration.PatchInstallerFolders.Any(f => patchedFile.RelativePath.StartsWith(f)))
                    {
                        result.Add(Path.Combine(sitePath, "..", patchedFile.RelativePath));
                    }
                    else
                    {
                        result.Add(Path.Combine(sitePath, patchedFile.RelativePath));
                    }

                    return result;
                }

                _logger.LogWarning("The " + patchedFile.Name + " file not found in the " + sitePath + " directory and its subdirectories.");

                return result;
            }

            return result;
        }

        protected bool TryExtractPatchVersion(PatchInformation value, out int version)
        {
            // With a dash, the second dash-separated part is parsed, so "A-12" gives 12. Otherwise
            // the second space-separated part is parsed with "P" removed, so "A P5" gives 5. A
            // value with neither a dash nor a space throws IndexOutOfRangeException instead of
            // returning false.
            return int.TryParse((value.DisplayVersion.Contains('-') ? value.DisplayVersion.Split('-')[1] : value.DisplayVersion.Split(' ')[1].Replace("P", "")).Trim(), out version);
        }

        protected (string, HttpStatusCode, string) CheckPatchAvailability(string version, string displayVersion)
        {
            _logger.LogInformation("Requesting patch information from server: {url}", _configuration.BaseUrl);

            // The version is appended as given, while the display version is URI-escaped before it
            // is added.
            var requestUrl = _configuration.BaseUrl + "/api/patch/check?version=" + version;

            if (!string.IsNullOrEmpty(displayVersion))
            {
                requestUrl += $"&currentDisplayVersion={Uri.EscapeDataString(displayVersion)}";
            }

            // The call blocks on the task's Result. The service's three values are passed through
            // unchanged.
            var result = _patchService.Get<string>(requestUrl, "X-Patch-Checksum").Result;

            return (result.Item1, result.Item2, result.Item3);
        }
    }
}
