/*
 * Paths and the registry address for running Node.js and npm, all plain strings.
 */
namespace PatchTool.Configuration
{
    internal class NodeJsConfiguration
    {
        public string NodeJsPath { get; set; }
        public string NpmCachePath { get; set; }
        public string NpmRegistry { get; set; }
        public string NodeTempPath { get; set; }
    }
}
