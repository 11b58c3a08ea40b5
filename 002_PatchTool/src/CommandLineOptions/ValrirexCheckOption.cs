/*
 * Check verb: takes all base arguments, but overrides ZipPath only to hide it from help.
 */
using CommandLine;

namespace PatchTool.CommandLineOptions
{
    [Verb("check", false, HelpText = "Checks the availability of a patch.")]
    internal class ValrirexCheckOption : ValrirexBaseOptions
    {
        [Option(Hidden = true)]
        public override string ZipPath { get; set; }
    }
}
