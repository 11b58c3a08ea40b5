/*
 * Rollback verb, with the base arguments and nothing added.
 */
using CommandLine;

namespace PatchTool.CommandLineOptions
{
    [Verb("rollback", false, HelpText = "Uninstalls the patch.")]
    internal class ValrirexRollbackOption : ValrirexBaseOptions
    { }
}
