using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PatchTool.Configuration;
using System.Runtime.InteropServices;
using System.Text;

namespace PatchTool.Helpers
{
    /// <summary>
    /// Runs npm with a fixed Node.js installation and logs each run's arguments, output, errors and
    /// exit code under App_Data\Logs.
    /// </summary>
    internal class NodeJsCompiler
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private const string NPM_EXE = "npm.cmd";

        /// <summary>
        /// Environmental variables consumed by the NodeJS / NPM tools.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string?> _runVariables;
        private readonly ILogger<NodeJsCompiler> _logger;
        private readonly NodeJsConfiguration _nodeJsConfiguration;
        private readonly FolderHelper _folderHelper;

        public NodeJsCompiler(IOptions<NodeJsConfiguration> nodeJsConfiguration, FolderHelper folderHelper, ILogger<NodeJsCompiler> logger)
        {
            _logger = logger;
            _nodeJsConfiguration = nodeJsConfiguration.Value;
            _folderHelper = folderHelper;

            // Every PATH entry containing "nodejs" is removed and the configured Node.js folder
            // placed first, so no other installed Node.js is picked up.
            string path = Environment.GetEnvironmentVariable("PATH")
                .Split(';')
                .Where(chunk => chunk.IndexOf("nodejs", StringComparison.OrdinalIgnoreCase) < 0)
                .Prepend(_nodeJsConfiguration.NodeJsPath)
                .Aggregate(seed: new StringBuilder(), (acc, chunk) => acc.Append($"{chunk};"), acc => acc.ToString());

            var runVariables = new Dictionary<string, string?>
            {
                { "PATH", path }
            };

            // Cache and registry settings are passed only when configured; otherwise npm uses its
            // own defaults.
            if (!string.IsNullOrWhiteSpace(_nodeJsConfiguration.NpmCachePath))
            {
                runVariables.Add("npm_config_cache", _nodeJsConfiguration.NpmCachePath);
            }

            if (!string.IsNullOrWhiteSpace(_nodeJsConfiguration.NpmRegistry))
            {
                runVariables.Add("npm_config_registry", _nodeJsConfiguration.NpmRegistry);
            }

            _runVariables = runVariables;

            _logger.LogDebug("Environment configuration: {envDict}", _runVariables);
        }

        public virtual void NpmRunGetmodules(string sitePath, string targetDirectory)
        {
            executeNpm(sitePath, "run getmodules", targetDirectory);
        }

        public virtual void NpmCI(string sitePath, string targetDirectory)
        {
            // Always start from a pristine node_modules directory because Valrirex upgrades (e.g. 24R1 -> 24R2)
            // may ship new versions of tooling that conflict with previously installed packages.
            string nodeModulesDirectory = Path.Combine(targetDirectory, "node_modules");
            _folderHelper.DeleteDirectory(nodeModulesDirectory);
            Directory.CreateDirectory(nodeModulesDirectory);
            _logger.LogDebug("Ensured empty node_modules directory exists at {path}", nodeModulesDirectory);

            executeNpm(sitePath, "ci", targetDirectory);
        }

        public virtual void NpmRunBuild(string sitePath, string targetDirectory)
        {
            executeNpm(sitePath, "run build", targetDirectory);
        }

        public virtual void NpmRunBuildForTenant(string sitePath, string targetDirectory, string tenantName, string screenIds)
        {
            // The extra dashes forward the --env arguments to the build script; quotes are
            // stripped so values cannot break the quoting, and a null tenant or screen list
            // becomes empty.
            executeNpm(sitePath, "run build --- --env \"tenant=" + tenantName?.Replace("\"", string.Empty) + "\" screenIds=\"" + screenIds?.Replace("\"", string.Empty) + "\"", targetDirectory);
        }

        private void executeNpm(string sitePath, string command, string workingDirectory)
        {
            _logger.LogInformation("Starting NPM '{command}' in {path}", command, workingDirectory);
            // npm.cmd is taken from the configured folder, not resolved through PATH.
            string npmExePath = Path.Combine(_nodeJsConfiguration.NodeJsPath, NPM_EXE);

            // npm requires working directory on this form: C:\\name\\name ('d:\\' is invalid format)
            workingDirectory = ResolveCanonicalPath(workingDirectory);

            string logsDirectory = Directory.CreateDirectory(
                Path.Combine(sitePath, "App_Data", "Logs")).FullName;

            // Second resolution: two runs of the same command within one second write to the same
            // log files.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");

            // The total length of a log file path (the prefix + the command + the suffix) must stay within 259 characters.
            string safeCommand = sanitizeForFileName(
                command,
                existingPathLength: logsDirectory.Length + 1 + "npm-".Length + timestamp.Length + "-".Length + "-exit-code.txt".Length);

            _logger.LogDebug("Running tool: {exePath} {args} in {directory}", npmExePath, command, workingDirectory);
            _logger.LogDebug("Environment configuration: {envDict}", _runVariables);

            File.WriteAllText(Path.Combine(logsDirectory, "npm-" + timestamp + "-" + safeCommand + "-arguments.txt"), workingDirectory + " npm " + command);

            // Validation is off so a failing npm still has its output written to the log files
            // before the exception below.
            var result = Cli.Wrap(npmExePath)
                .WithWorkingDirectory(workingDirectory)
                .WithArguments(command)
                .WithEnvironmentVariables(env =>
                {
                    foreach (var kvp in _runVariables)
                    {
                        env.Set(kvp.Key, kvp.Value);
                    }
                })
                .WithValidation(CliWrap.CommandResultValidation.None)
                .ExecuteBufferedAsync()
                .Task
                .Result;

            // All four log files are written before the exit code is checked.
            File.WriteAllText(Path.Combine(logsDirectory, "npm-" + timestamp + "-" + safeCommand + "-output.txt"), result.StandardOutput);
            File.WriteAllText(Path.Combine(logsDirectory, "npm-" + timestamp + "-" + safeCommand + "-error.txt"), result.StandardError);
            File.WriteAllText(Path.Combine(logsDirectory, "npm-" + timestamp + "-" + safeCommand + "-exit-code.txt"), result.ExitCode.ToString());


            if (result.ExitCode != 0)
            {
                _logger.LogError($"{{command}} failed with exit code {{exitCode}} in {{directory}}", command, result.ExitCode, workingDirectory);

                if (!string.IsNullOrWhiteSpace(result.StandardError))
                {
                    _logger.LogError($"{{command}} stderr:{{newLine}}{{stderr}}", command, Environment.NewLine, result.StandardError);
                }

                if (!string.IsNullOrWhiteSpace(result.StandardOutput))
                {
                    _logger.LogError($"{{command}} stdout:{{newLine}}{{stdout}}", command, Environment.NewLine, result.StandardOutput);
                }

                throw new Exception($"Error while running NPM '{command}' in {workingDirectory}");
            }
        }

        /// <summary>
        /// Maps a string onto a value that is safe to use as part of a file name: every character that
        /// <see cref="Path.GetInvalidFileNameChars"/> rejects, plus spaces, is replaced with '_'. The
        /// result is truncated so that, combined with <paramref name="existingPathLength"/>, the path
        /// stays within 259 characters.
        /// </summary>
        private static string sanitizeForFileName(string value, int existingPathLength)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(value.Length);

            foreach (char c in value)
            {
                builder.Append(Array.IndexOf(invalid, c) >= 0 || c == ' ' ? '_' : c);
            }

            string result = builder.ToString();
            // MAX_PATH caps the full path at 260 characters including the terminating null
            int maxLength = 259 - existingPathLength;
            // When the prefix alone already reaches the limit, maxLength is not positive and the
            // name is left untruncated.
            if (maxLength > 0 && result.Length > maxLength)
            {
                result = result.Substring(0, maxLength);
            }

            return result;
        }

        /// <summary>
        /// npm cannot be handed a drive-letter path that is not in canonical (NTFS/LongPath)
        /// form, e.g. <c>F:\</c> or a path through a SUBST drive — but it works fine when given
        /// the underlying target. Returns the canonical form of the path when it can be
        /// resolved; otherwise, gracefully falls back to the normalized path as given.
        /// </summary>
        private static string ResolveCanonicalPath(string path)
        {
            // Missing directories and any API failure fall back to the full path.
            string full = Path.GetFullPath(path);

            if (!Directory.Exists(full))
            {
                return full;
            }

            // FILE_FLAG_BACKUP_SEMANTICS is required for opening a directory handle.
            // The handle is only used to resolve the final path and is closed right away.
            IntPtr handle = CreateFile(full, 0, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE,
                IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);

            if (handle == INVALID_HANDLE_VALUE)
            {
                return full;
            }

            try
            {
                var sb = new StringBuilder(1024);
                // If the buffer is too small the API returns the required size, which exceeds the
                // capacity and triggers the fallback.
                uint len = GetFinalPathNameByHandle(handle, sb, (uint)sb.Capacity, 0);

                if (len == 0 || len > sb.Capacity)
                {
                    return full;
                }

                string resolved = sb.ToString();
                // The "\\?\" prefix is stripped, so "\\?\C:\site" becomes "C:\site"; UNC results
                // take the "\\server\share" form.
                if (resolved.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                {
                    resolved = @"\\" + resolved.Substring(8);
                }
                else if (resolved.StartsWith(@"\\?\"))
                {
                    resolved = resolved.Substring(4);
                }

                return resolved;
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(IntPtr hFile, StringBuilder lpszFilePath, uint cchFilePath,
            uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr hObject);

        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint FILE_SHARE_DELETE = 0x00000004;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    }
}
