/*
 * Builds the replacement text for one conflicting line pair. With default merge enabled in
 * configuration, it returns the old and new lines wrapped in git-style conflict markers; otherwise
 * it returns an empty string. The paths and the version are used only for logging.
 */
using System;
using System.Text;
using PatchTool.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using PatchTool.FilePatches.Base;

namespace PatchTool.FilePatches.MergeConflictResolver
{
    internal class MergeConflictResolver : IMergeConflictResolver
    {
        private readonly ApplicationConfiguration _options;
        private readonly ILogger<MergeConflictResolver> _logger;

        public MergeConflictResolver(
            IOptions<ApplicationConfiguration> options,
            ILogger<MergeConflictResolver> logger)
        {
            _options = options.Value;
            _logger = logger;
        }

        public string ResolveConflict(string sourceFilePath, string patchFilePath, string sourceConflictLine, string patchConflictLine, string version)
        {
            _logger.LogInformation("Resolving the conflict of the source file ({Source}) and the patch files ({Patch}) for the {Version} version…", sourceFilePath, patchFilePath, version);

            var sb = new StringBuilder();
            if (_options.DefaultMergeEnabled)
            {
                sb.AppendLine("<<<<<<< OLD");
                sb.AppendLine(sourceConflictLine);

                sb.AppendLine("=======");
                sb.AppendLine(patchConflictLine);

                sb.AppendLine(">>>>>>> NEW");
            }

            // TrimEnd drops the newline left by the last AppendLine. Example: lines "a" and "b"
            // give five lines that end with ">>>>>>> NEW" and no trailing newline.
            return sb.ToString().TrimEnd();
        }
    }
}
