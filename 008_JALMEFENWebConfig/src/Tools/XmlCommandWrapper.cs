using System.Xml;

namespace JALMEFEN.WebConfig.Tools
{
    /// <summary>
    /// The class responsible for performing transformations on the Web.config markup.
    /// </summary>
    internal class XmlCommandWrapper
    {
        private const string APP_SETTINGS_XPATH = "configuration/appSettings";
        internal const string CONNECTION_SETTINGS_XPATH = "configuration/connectionStrings";
        internal const string LOCATION_SYSTEM_WEB_XPATH = "configuration/location[@inheritInChildApplications='false']/system.web";
        internal const string PXPROVIDER_XPATH = "configuration/px.core/pxdatabase/providers/add[@name='PXSqlDatabaseProvider']";
        internal const string PXCORE_XPATH = "configuration/px.core";
        internal const string SYSTEM_WEB_XPATH = "configuration/system.web";
        internal const string WEB_SERVER_XPATH = "configuration/system.webServer";
        internal const string SYSTEM_WEB_COMPILATION_XPATH = "configuration/system.web/compilation";

        /// <summary>
        /// Retrieves the "configuration/appSettings" node from an app.config/Web.config document.
        /// </summary>
        /// <param name="doc">An <c>XmlDocument</c> Web.config that was previously loaded.</param>
        /// <returns>Returns an <c>XmlNode</c> for "configuration/appSettings" or <c>null</c>.</returns>
        internal static XmlNode GetAppSettings(XmlDocument doc)
        {
            return doc.SelectSingleNode(APP_SETTINGS_XPATH);
        }

        /// <summary>
        /// Retrieves the first <c>XmlNode</c> with a key that matches the inputted string from a provided <c>XmlNode</c>.
        /// </summary>
        /// <param name="doc">An <c>XmlNode</c> from which to search (add in example below).</param>
        /// <param name="key">A string to search for in the "key" field in the provided node.</param>
        /// <returns>Returns an <c>XmlNode</c> containing the original XML of the first element with this key.</returns>
        /// <code>
        /// key="Version" : 
        ///   &lt;add value="2020r1" key="Version" /&gt;
        ///              -------          ---------
        ///              value             key
        /// </code>
        internal static XmlNode GetAppSettingByKey(XmlDocument doc, string key)
        {
            return FindAppSettingByKey(doc, key);
        }

        /// <summary>
        /// Removes first <c>XmlNode</c> with a key that matches the supplied key.
        /// </summary>
        /// <param name="doc">The <c>XmlDocument</c> that will be used for search and remove.</param>
        /// <param name="key">A string to search for in the "key" field in the provided node.</param>
        internal static void RemoveAppSettingByKey(XmlDocument doc, string key)
        {
            // Throws if the key is absent, because a null child cannot be removed; callers check
            // with TryGet first.
            var node = GetAppSettings(doc);
            var subNode = GetAppSettingByKey(doc, key);
            node.RemoveChild(subNode);
        }

        /// <summary>
        /// Attempts to retrieve an <c>XmlNode</c> value based on a provided key inside an <c>XmlDocument</c>.
        /// </summary>
        /// <param name="doc">The <c>XmlDocument</c> that your will be searching.</param>
        /// <param name="key">A name of the key that you are trying to locate in the document.</param>
        /// <param name="value">The outputted value of this particular key if found.</param>
        /// <returns>Whether or not this key was found.</returns>
        internal static bool TryGetAppSettingValueByKey(XmlDocument doc, string key, out string value)
        {
            // When the key is not found, the out value is an empty string, never null.
            value = "";
            XmlNode node = FindAppSettingByKey(doc, key);
            if (node == null)
            {
                return false;
            }
            // Throws if the matching entry has no value attribute.
            value = node.Attributes["value"].Value;
            return true;
        }

        /// <summary>
        /// Finds the first appSettings <c>add</c> element whose "key" attribute equals the supplied key.
        /// </summary>
        private static XmlNode FindAppSettingByKey(XmlDocument doc, string key)
        {
            // Only direct add children are searched, and the first match wins when a key is
            // duplicated.
            foreach (XmlNode node in doc.SelectNodes(APP_SETTINGS_XPATH + "/add"))
            {
                XmlAttribute attribute = node.Attributes?["key"];
                if (attribute != null && attribute.Value == key)
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a Connection String from XmlDocument.
        /// </summary>
        /// <param name="doc">The Web.config <c>XmlDocument</c> from which to retrieve the ConnectionString.</param>
        /// <returns>The connection string, or an empty string when no connection string is defined.</returns>
        internal static string GetConnectionString(XmlDocument doc)
        {
            XmlNode node = doc.SelectSingleNode(CONNECTION_SETTINGS_XPATH + "/add");
            if (node == null)
                return "";

            var connectionString = node.Attributes["connectionString"].Value;

            // Normalises the spaced spelling of this keyword to the unspaced form.
            if (connectionString.Contains("Trust Server Certificate="))
                connectionString = connectionString.Replace("Trust Server Certificate=", "TrustServerCertificate=");

            return connectionString;
        }

        internal static void SetConnectionString(XmlDocument doc, string connectionString)
        {
            // Only the first connection string is changed; throws if none exists.
            doc.SelectSingleNode(CONNECTION_SETTINGS_XPATH + "/add").Attributes["connectionString"].Value = connectionString;
        }

        /// <summary>
        /// The command to insert a new appSetting associated with a provided key and value.
        /// </summary>
        /// <param name="key">The name of the parameter to store inside of "key" string.</param>
        /// <param name="value">The value to be stored for this appSetting.</param>
        internal static void AddApplicationSettings(XmlDocument doc, string key, string value)
        {
            XmlNode appSettings = GetAppSettings(doc);
            XmlElement element = CreateApplicationSettingElement(doc, key, value);
            // Always appends and never replaces, so callers must remove any existing key first to
            // avoid duplicates.
            appSettings.InsertAfter(element, appSettings.LastChild);
        }

        /// <summary>
        /// Creates an XmlElement that is called add with the key/value of the supplied parameters.
        /// </summary>
        /// <param name="key">Name of this setting.</param>
        /// <param name="value">The value to assign to this setting.</param>
        /// <returns></returns>
        private static XmlElement CreateApplicationSettingElement(XmlDocument doc, string key, string value)
        {
            XmlElement result = doc.CreateElement("add");
            result.SetAttribute("key", key);
            result.SetAttribute("value", value);
            return result;
        }

        internal static XmlAttribute GetXmlAttribute(XmlDocument doc, string path)
        {
            // Returns null both when the path matches nothing and when it matches something other
            // than an attribute.
            return doc.SelectSingleNode(path) as XmlAttribute;
        }

        internal static void SetXmlAttribute(XmlDocument doc, string path, string value)
        {
            // The path must point at an existing attribute; it is not created.
            var node = doc.SelectSingleNode(path) as XmlAttribute;
            node.Value = value;
        }

        /// <summary>
        /// Loads an XmlDocument from a given path and returns the value.
        /// </summary>
        internal static XmlDocument Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }
    }
}
