/*
 * Runs the site's Bin\PX.CommandLine.exe with given arguments and blocks until it exits. Success
 * means exit code 0, and the output text is stdout, or stderr when stdout is blank. RunAspxUpdate
 * builds the UpdatePages arguments itself and throws on failure. RunMethod passes the caller's
 * arguments through and leaves failure handling to the caller.
 */
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;

namespace PatchTool.Helpers
{
    internal class PxCommandlineHelper
    {
        private readonly ILogger<PxCommandlineHelper> _logger;

        public PxCommandlineHelper(ILogger<PxCommandlineHelper> logger)
        {
            _logger = logger;
        }

        public virtual void RunAspxUpdate(string sitePath, string customizationPath, bool replaceOriginalPages, IEnumerable<string> updatedAspxFiles)
        {
            _logger.LogInformation("Updating aspx files {aspxFiles} for customization {customization} in {sitePath}",
                updatedAspxFiles, customizationPath, sitePath);

            // Example: path C:\c.zip with files a.aspx and b.aspx gives: /method UpdatePages
            // /differentsources /path "C:\c.zip" /aspxfiles "a.aspx" "b.aspx".
            string arguments = "/method UpdatePages /differentsources /path \"" + customizationPath + "\"";

            if (replaceOriginalPages)
            {
                arguments += " /replace";
            }

            // A null or empty list omits /aspxfiles entirely.
            if (updatedAspxFiles != null && updatedAspxFiles.Any())
            {
                arguments += " /aspxfiles " + string.Join(" ", updatedAspxFiles.Select(f => $"\"{f}\""));
            }

            (bool success, string output) = runPxCommandline(sitePath, arguments);

            if (!success)
            {
                string message = $"Error while running Aspx update:\r\n" + output;
                _logger.LogError(message);
                throw new Exception(message);
            }
        }

        public virtual (bool success, string output) RunMethod(string sitePath, string args)
        {
            return runPxCommandline(sitePath, args);
        }

        private (bool success, string output) runPxCommandline(string sitePath, string args)
        {
            const string executableFileName = "PX.CommandLine.exe";
            string exePath = Path.Combine(sitePath, "Bin", executableFileName);
            _logger.LogDebug("Running tool: {exePath} {args}", exePath, args);

            // Validation is turned off so a nonzero exit code comes back as success false instead
            // of an exception. Task.Result blocks the calling thread.
            var result = Cli.Wrap(exePath).
                WithValidation(CommandResultValidation.None).
                WithArguments(args)
                .ExecuteBufferedAsync()
                .Task
                .Result;

            return (result.ExitCode == 0, string.IsNullOrWhiteSpace(result.StandardOutput) ? result.StandardError : result.StandardOutput);
        }
    }
}
