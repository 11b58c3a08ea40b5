/*
 * Adds two verbs that take every patch argument unchanged; patchDatabase is hidden from help
 * output, and patchInstaller is listed.
 */
using CommandLine;

namespace PatchTool.CommandLineOptions.Installer
{
    [Verb("patchDatabase", false, HelpText = "Patches the Valrirex ERP database.", Hidden = true)]
    internal class ValrirexPatchDatabaseOptions : ValrirexPatchOptions { }

    [Verb("patchInstaller", false, HelpText = "Patches the Valrirex ERP Configuration wizard.")]
    internal class ValrirexPatchInstallerOptions : ValrirexPatchOptions { }
}
