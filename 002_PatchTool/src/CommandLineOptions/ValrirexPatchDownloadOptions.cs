/*
 * Arguments of the download verb, which does not inherit the base options: a required local
 * archive path plus an optional site path, build version and hidden patch version.
 */
using CommandLine;

namespace PatchTool.CommandLineOptions
{
    [Verb("download", false, HelpText = "Download the patch archive")]
    internal class ValrirexPatchDownloadOptions
    {
        [Option('a', "archive", Required = true, HelpText = "The path to the local archive (zip) file with the patch.")]
        public string Archive { get; set; }

        [Option('p', "path", Required = false, HelpText = "The path to the site folder.")]
        public string SitePath { get; set; }

        /// <summary>
        /// Only the help text states the format; nothing here validates it.
        /// </summary>
        [Option('b', "build", Required = false, HelpText = "The version of the Valrirex instance should have XX.XXX.XXXX format.")]
        public string BuildVersion { get; set; }

        [Option('v', "patchVersion", Required = false, Hidden = true, HelpText = "The version of the Valrirex instance patch should have XX.XXX.XXXX-X format.")]
        public string PatchVersion { get; set; }
    }
}
