/*
 * Arguments of the patch verb: all base arguments plus three flags that skip signature
 * verification, debug symbol updates and reuse of cached patch archives. It is also the base class
 * of the patchDatabase and patchInstaller verbs.
 */
using CommandLine;

namespace PatchTool.CommandLineOptions
{
    [Verb("patch", false, HelpText = "Patches the instance.")]
    internal class ValrirexPatchOptions : ValrirexBaseOptions
    {
        /// <summary>
        /// Skips the code signature verification for the patch archive.
        /// </summary>
        [Option("skip-signature-verification", Hidden = true, HelpText = "Skips the code signature verification for the patch archive.")]
        public bool SkipSignatureVerification { get; set; }

        /// <summary>
        /// The switch is spelled skip-debug-symbol-update, but the property is SkipPdbUpdate.
        /// </summary>
        [Option("skip-debug-symbol-update", HelpText = "If the flag is set, the update of the debug symbol files is ignored, even if the debug tools are installed.")]
        public bool SkipPdbUpdate { get; set; }

        [Option("skip-cached-patch-archive", HelpText = "If the flag is set, the system skips cached patch archives and always downloads a new one; otherwise, it caches and reuses archives.")]
        public bool SkipCachedPatchArchive { get; set; }
    }
}
