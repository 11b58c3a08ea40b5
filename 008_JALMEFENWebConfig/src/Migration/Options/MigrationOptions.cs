namespace JALMEFEN.WebConfig.Migration.Options
{
    /// <summary>
    /// Additional options.
    /// </summary>
    public class MigrationOptions
    {
        /// <summary>
        /// Path to the NodeJS installation.
        /// </summary>
        public string NodeJsPath { get; set; } = null;
        /// <summary>
        /// Folder to store npm cache.
        /// </summary>
        public string NpmCachePath { get; set; } = null;

        /// <summary>
        /// Folder to store nodeJS extensions temporary directory.
        /// </summary>
        public string NodeTempPath { get; set; } = null;
    }
}
