using CommandLine;

namespace PatchTool.CommandLineOptions.Installer
{
    /// <summary>
    /// The false argument means this is not the default verb, so it runs only when named.
    /// </summary>
    [Verb("rollbackInstaller", false, HelpText = "Uninstalls the patch of the Valrirex ERP Configuration wizard.")]
    internal class ValrirexRollbackInstallerOptions : ValrirexRollbackOption { }
}
