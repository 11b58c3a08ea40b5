/*
 * Database settings: skip flag, connection string and provider name.
 */
namespace PatchTool.Configuration
{
    internal class DatabaseConfiguration
    {
        public bool SkipDbWork { get; set; }
        public string DatabaseConnectionString { get; set; }
        public string DatabaseProvider { get; set; }
    }
}
