using System;
using System.Xml;

namespace JALMEFEN.WebConfig.Migration.Migrations
{
    /// <summary>
    /// Decides whether multi-site mode may be switched on for a Web.config.
    /// </summary>
    internal static class MultiSiteModeMigration
    {
        /// <summary>
        /// Multi-site mode is left alone when the site runs in a cluster (a px.core cluster element)
        /// or keeps its sessions out of process (a sessionState mode other than InProc).
        /// </summary>
        internal static bool IsMultiSiteModeSkippedByExistingClusterOrSessionSettings(XmlDocument doc)
        {
            if (doc.SelectSingleNode("configuration/px.core/cluster") != null)
            {
                return true;
            }

            var mode = doc.SelectSingleNode("configuration/system.web/sessionState/@mode")?.Value;
            return !string.IsNullOrEmpty(mode) && !mode.Equals("InProc", StringComparison.OrdinalIgnoreCase);
        }
    }
}
