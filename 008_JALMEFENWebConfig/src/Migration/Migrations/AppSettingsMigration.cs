/*
 * Carries appSettings from the previous configuration into the current one. Both documents are
 * read into key-to-value dictionaries. ProtectWebConfig and any key equal to "version" in any
 * letter case are not carried over. Keys already present in the current document get their value
 * overwritten, and the rest are appended as new add elements. Process returns true.
 */
using Serilog;
using System.Collections.Generic;
using System.Xml;
using JALMEFEN.WebConfig.Migration.Code;
using JALMEFEN.WebConfig.Tools;
using System.Linq;
using JALMEFEN.WebConfig.Migration.Migrations;
using System;

namespace JALMEFEN.WebConfig.Migration.Migrations
{
    internal sealed class AppSettingsMigration : WebConfigMigrationBase
    {
        internal AppSettingsMigration(WebMigrationOptions options)
            : base(options) { }

        internal override int ImplementDate => 20211118;

        internal override bool Process()
        {
            var oldSettings = this.ConvertSettingsToDict(_old);
            var currentSettings = this.ConvertSettingsToDict(_current);

            oldSettings.Remove("ProtectWebConfig");

            // Migrate all key/value pairs from the last configuration to a new one.
            foreach (var item in oldSettings)
            {
                // The lowercase comparison skips "Version", "VERSION" and similar spellings, so
                // the current document keeps its own version.
                if (item.Key.ToLower() == "version")
                    continue;
                
                if (currentSettings.ContainsKey(item.Key))
                {
                    // Only the first add with this key in the current document is updated.
                    this.UpdateApplicationSettings(item.Key, item.Value);
                    continue;
                }
                // The new add goes after the last child of the current appSettings.
                XmlCommandWrapper.AddApplicationSettings(_current, item.Key, item.Value);
            }
            
            return true;
        }

        /// <summary>
        /// Converts a list of appSettings from one configuration to a <c>Dictionary<string,string></c>.
        /// </summary>
        /// <param name="doc">The existing configuration.</param>
        /// <returns></returns>
        private Dictionary<string, string> ConvertSettingsToDict(XmlDocument doc)
        {
            var result = new Dictionary<string, string>();

            var appSettings = XmlCommandWrapper.GetAppSettings(doc);

            if (appSettings == null)
            {
                // A missing appSettings section yields an empty dictionary, so nothing is migrated
                // from it.
                return new Dictionary<string, string>();
            }

            foreach (XmlNode item in appSettings.ChildNodes)
            {
                if (item.NodeType == XmlNodeType.Comment)
                {
                    Log.Warning($"Skipping the comment: {item.InnerText}");
                    continue;
                }

                // Adds with a missing or empty key are skipped; any entry that is kept must have a
                // value attribute.
                var key = item.Attributes["key"]?.Value;
                if (string.IsNullOrEmpty(key))
                    continue;

                var value = item.Attributes["value"].Value;
                if (result.ContainsKey(key))
                {
                    Log.Warning($"Duplicate appSettings key '{key}' found in web.config. Using the key value that appears last.");
                }
                // The last value wins: two adds with key A and values 1 then 2 leave A mapped to
                // 2.
                result[key] = value;
            }

            return result;
        }

        /// <summary>
        /// Updates new configuration appSettings by key.
        /// </summary>
        /// <param name="key">A setting key to look.</param>
        /// <param name="value">A new setting value to replace.</param>
        private void UpdateApplicationSettings(string key, string value)
        {
            var currentNode = XmlCommandWrapper.GetAppSettingByKey(_current, key);
            // If no add with this key exists, nothing changes.
            if (currentNode != null)
                currentNode.Attributes["value"].Value = value;
        }
    }
}
