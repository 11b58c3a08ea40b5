/*
 * Holds the arguments of the checksum verb: one required path to the file whose checksum is
 * computed.
 */
using CommandLine;
namespace PatchTool.CommandLineOptions
{
    [Verb("checksum", false, HelpText = "Displays the checksum of the instance.")]
    internal class ChecksumOptions
    {
        [Option('p', "path", Required = true, HelpText = "The full path to the file for the checksum calculation.")]
        public string FilePath { get; set; }
    }
}
