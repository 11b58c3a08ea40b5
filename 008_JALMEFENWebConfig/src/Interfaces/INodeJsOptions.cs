namespace JALMEFEN.WebConfig.Interfaces
{
    /// <summary>
    /// Common interface for NodeJS config settings.
    /// </summary>
    public interface INodeJsOptions
    {
        /// <summary>
        /// General path to a NodeJS executable.
        /// </summary>
        string PathToNodeJsRoot { get; set; }
        /// <summary>
        /// Path to a NodeJS npm-cache.
        /// </summary>
        string PathToNpmCache { get; set; }
        /// <summary>
        /// Url that uses for an npm registry
        /// </summary>
        string RegistryUri { get; set; }
    }
}
