/*
 * Checks whether a site's customization engine can republish UI customization, and if so runs it
 * through the site's command-line tool. TryRepublishCustomization first requires both binaries in
 * the site's Bin folder. It then loads a temporary copy of the engine assembly and looks by
 * reflection for the republish method with a (string[], string) signature. Any missing piece, or a
 * failed inspection, returns false. A run that is started but fails throws instead. The engine
 * writes its log to a per-run temp file, which is read into the logger and then deleted.
 */
using Microsoft.Extensions.Logging;

namespace PatchTool.Helpers
{
    internal class CustomizationEngineHelper
    {
        private const string EngineAssemblyFileName = "PX.Web.Customization.dll";
        private const string CommandLineToolFileName = "PX.CommandLine.exe";
        private const string PublishOfflineTypeName = "PX.Web.Customization.utils.PublishOffline";
        /// <summary>
        /// One name serves both the reflection lookup and the /method argument, so a supported
        /// engine is invoked by exactly the method that was found.
        /// </summary>
        private const string RepublishMethodName = "RepublishUICustomization";

        private readonly PxCommandlineHelper _pxCommandlineHelper;
        private readonly FolderHelper _folderHelper;
        private readonly ILogger<CustomizationEngineHelper> _logger;

        public CustomizationEngineHelper(ILogger<CustomizationEngineHelper> logger, FolderHelper folderHelper, PxCommandlineHelper pxCommandlineHelper)
        {
            _pxCommandlineHelper = pxCommandlineHelper;
            _folderHelper = folderHelper;
            _logger = logger;
        }

        public virtual bool TryRepublishCustomization(string sitePath, string[] tenants)
        {
            string enginePath = System.IO.Path.Combine(sitePath, "Bin", EngineAssemblyFileName);
            if (!System.IO.File.Exists(enginePath))
            {
                _logger.LogInformation(
                    "The customization engine assembly was not found at the following location: {EnginePath}.", enginePath);
                return false;
            }

            string toolPath = System.IO.Path.Combine(sitePath, "Bin", CommandLineToolFileName);
            if (!System.IO.File.Exists(toolPath))
            {
                _logger.LogInformation(
                    "The PX.CommandLine tool was not found at the following location: {ToolPath}.", toolPath);
                return false;
            }

            bool supportsRepublish;
            try
            {
                // GetType returns null when the type is absent. The null-conditional call below
                // then makes supportsRepublish false rather than throwing.
                Type? offlineType = LoadEngineAssemblyCopy(enginePath).GetType(PublishOfflineTypeName);
                // Public and non-public instance methods are searched, but the parameters must be
                // exactly string[] then string.
                supportsRepublish = offlineType?.GetMethod(
                    RepublishMethodName,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null,
                    new[] { typeof(string[]), typeof(string) },
                    null) != null;
            }
            catch (Exception ex)
            {
                // A copy, load or reflection failure is treated as "not supported" and reported
                // with false, not rethrown.
                _logger.LogWarning(ex,
                    "Failed to inspect the customization engine assembly, the engine republication is not available.");
                return false;
            }

            if (!supportsRepublish)
            {
                _logger.LogInformation(
                    "The customization engine of the site does not support the unified republication method.");
                return false;
            }

            // True is returned only after the run completes. A failed run throws from
            // RunEngineRepublish, so false always means the engine was not attempted.
            RunEngineRepublish(sitePath, tenants);
            return true;
        }

        private void RunEngineRepublish(string sitePath, string[] tenants)
        {
            // A GUID in "N" form, 32 hex digits without dashes, gives each run its own log file.
            string logFilePath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), $"republish_ui_{Guid.NewGuid():N}.log");
            // Quotes are removed so a tenant name cannot end the quoted /tenants value. For
            // example, tenants A and B"C become A|BC.
            string tenantList = string.Join("|", tenants).Replace("\"", string.Empty);
            string args =
                $"/method {RepublishMethodName} /tenants \"{tenantList}\" /logfile \"{logFilePath}\"";

            try
            {
                _logger.LogInformation(
                    "Republishing the UI customization through the site's customization engine for the following tenants: {Tenants} ...",
                    string.Join(", ", tenants));

                (bool success, string output) = _pxCommandlineHelper.RunMethod(sitePath, args);
                // The engine log is read before the success check, so it reaches the logger on
                // failure as well.
                string engineLog = ReadEngineLog(logFilePath);
                if (!string.IsNullOrWhiteSpace(engineLog))
                {
                    _logger.LogInformation("Customization engine republication log:\n{EngineLog}", engineLog);
                }

                if (!success)
                {
                    // The output is the tool's stdout, or its stderr when stdout is blank.
                    throw new Exception($"The customization engine republication failed:\r\n{output}");
                }

                _logger.LogInformation(
                    "The UI customization has been republished through the site's customization engine.");
            }
            finally
            {
                // Deleting the temp log must not hide the result or an exception of the run.
                try
                {
                    System.IO.File.Delete(logFilePath);
                }
                catch
                {
                    // Temp log cleanup is best effort.
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the log is missing or unreadable, so logging it never fails
        /// the republish.
        /// </summary>
        private static string ReadEngineLog(string logFilePath)
        {
            try
            {
                return System.IO.File.Exists(logFilePath) ? System.IO.File.ReadAllText(logFilePath) : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private System.Reflection.Assembly LoadEngineAssemblyCopy(string enginePath)
        {
            // Load a dedicated copy of the engine so the site's own assembly file is not locked.
            string tempRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ValrirexPatchTool");
            // Copies left by earlier calls are cleared best-effort. Copies that are still locked
            // stay behind.
            _folderHelper.TryDeleteSubdirectories(tempRoot);

            // Each call copies into a fresh GUID folder, so File.Copy, which does not overwrite,
            // never meets an existing file.
            string tempDir = System.IO.Path.Combine(tempRoot, Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(tempDir);
            string tempEnginePath = System.IO.Path.Combine(tempDir, EngineAssemblyFileName);
            System.IO.File.Copy(enginePath, tempEnginePath);

            // The copy stays loaded in the process. Only the copy is held, not the site's file.
            return System.Reflection.Assembly.LoadFrom(tempEnginePath);
        }
    }
}
