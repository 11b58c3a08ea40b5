using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using JALMEFEN.WebConfig.Tools;
using JALMEFEN.WebConfig.Migration.Code;
using JALMEFEN.WebConfig.Interfaces;
using System.Linq;
using JALMEFEN.WebConfig.Migration.Migrations;


namespace JALMEFEN.WebConfig
{
    /// <summary>
    /// Wraps one loaded Web.config; every setter below writes the whole document back to its source
    /// path at once.
    /// </summary>
    public class WebConfig : WebConfigParameters
    {
        /// <summary>
        /// A constant representing the key for the customization files folder.
        /// </summary>
        public const string CUSTOMIZATION_FILES_FOLDER_KEY = "CustomizationTempFilesPath";
        /// <summary>
        /// A constant representing the key for the ASP.NET temporary folder.
        /// </summary>
        public const string ASP_TEMP_FOLDER_KEY = "TemporaryAspFolder";
        /// <summary>
        /// A constant representing the key for the snapshots folder.
        /// </summary>
        public const string SNAPSHOTS_FOLDER_KEY = "SnapshotsFolder";
        /// <summary>
        /// A constant representing the key for the backup folder.
        /// </summary>
        public const string BACKUP_FOLDER_KEY = "BackupFolder";
        /// <summary>
        /// A constant representing the key for the NodeJS npm cache folder.
        /// </summary>
        public const string NPM_CACHE_KEY = "NpmCache";
        /// <summary>
        /// A constant representing the key for the NodeJS temporary folder used for extensions.
        /// </summary>
        public const string NODE_TEMP_KEY = "NodeTemp";
        /// <summary>
        /// A standard app.config element that contains section and subsections.
        /// </summary>
        private readonly XmlNode _pxCore;
        /// <summary>
        /// A standard app.config element that contains section with the RabbitMQ settings.
        /// </summary>
        private readonly XmlNode _rabbitSettings;
        /// <summary>
        /// A standard app.config attribute that specifies the database provider.
        /// </summary>
        private readonly XmlAttribute _dbProvider;
        /// <summary>
        /// A internal string that specifies web config path.
        /// </summary>
        private readonly string _webconfigPath;
        /// <summary>
        /// The structure representing the Web.config file.
        /// </summary>
        private readonly XmlDocument _xdoc;
        /// <summary>
        /// A fill path for the FirstChanceException log file.
        /// </summary>
        public string FirstChanceExceptionsLogFileName { get; private set; }
        /// <summary>
        /// A read only string that contains Customization Temp Files Path when it is set.
        /// </summary>
        public string CustomizationTempFilesPath { get; private set; }
        /// <summary>
        /// A read only string that contains Asp Temp Folder path when it is set.
        /// </summary>
        public string TemporaryAspFolder { get; private set; }

        /// <summary>
        ///  A read only string that contains Backup Folder path when it is set.
        /// </summary>
        public string BackupFolder { get; private set; }

        /// <summary>
        ///  A read only string that contains Snapshot Folder path when it is set.
        /// </summary>
        public string SnapshotsFolder { get; private set; }

        /// <summary>
        ///  A read only string that contains NodeJS Path when it is set.
        /// </summary>
        public string NodeJsPath { get; private set; }

        /// <summary>
        ///  A read only string that contains NodeJS npm cache Path when it is set.
        /// </summary>
        public string NpmCachePath { get; private set; }

        /// <summary>
        ///  A read only string that contains NodeJS npm registry url when it is set.
        /// </summary>
        public string NpmRegistry { get; private set; }

        /// <summary>
        ///  A read only string that contains NodeJS temporary folder Path for extensions when it is set.
        /// </summary>
        public string NodeTempPath { get; private set; }

        /// <summary>
        /// A read only string that contains configuration version.
        /// </summary>
        public string Version { get; private set; }
        /// <summary>
        /// Specifies whether RabbitMQ message queue settings are established.
        /// </summary>
        public bool IsRabbitMQConfigured { get; private set; }
        /// <summary>
        /// Specifies whether RabbitMQ messages are used for background task processing.
        /// </summary>
        public bool IsRabbitMQEnabled { get; private set; }

        /// <summary>
        /// Default <see cref="WebConfig"/> constructor.
        /// </summary>
        public WebConfig() { }
        /// <summary>
        /// Web.config loading constructor.
        /// </summary>
        /// <param name="webconfigPath">The path to the Web.config file.</param>
        public WebConfig(string webconfigPath)
        {
            // A folder path is accepted and resolved to the Web.config file inside it.
            if (System.IO.Directory.Exists(webconfigPath))
                webconfigPath = System.IO.Path.Combine(webconfigPath, "Web.config");

            // Every optional value below keeps null when its appSettings key is absent, and an
            // empty string when the key exists with an empty value.
            _xdoc = XmlCommandWrapper.Load(webconfigPath);
            _webconfigPath = webconfigPath;

            // Initialize FirstChance Exception logging parameters.
            if (XmlCommandWrapper.TryGetAppSettingValueByKey(
                _xdoc,
                "FirstChanceExceptionsLogFileName",
                out string firstChanceExceptionPath))
            {
                FirstChanceExceptionsLogFileName = firstChanceExceptionPath;
            }

            if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, BACKUP_FOLDER_KEY, out string backupFolder))
            {
                BackupFolder = backupFolder;
            }
            
            if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, SNAPSHOTS_FOLDER_KEY, out string snapshotFolder))
            {
                SnapshotsFolder = snapshotFolder;
            }

            if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, "Version", out string version))
            {
                Version = version;
            }

            // Read values from appsettings.
            if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, CUSTOMIZATION_FILES_FOLDER_KEY, out string tempCustomisationPath))
            {
                CustomizationTempFilesPath = tempCustomisationPath;
            }

            if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, ASP_TEMP_FOLDER_KEY, out string tempFolder))
            {
                TemporaryAspFolder = tempFolder;
            }

            if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, "NodeJs:NodeJsPath", out string nodeJsPath))
            {
                NodeJsPath = nodeJsPath;
            }

            if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, "NodeJs:NpmCachePath", out string npmCachePath))
            {
                NpmCachePath = npmCachePath;
            }
            
            if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, "NodeJs:NpmRegistry", out string npmRegistry))
            {
                NpmRegistry = npmRegistry;
            }

            if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, "NodeJs:NodeTempPath", out string nodeTempPath))
            {
                NodeTempPath = nodeTempPath;
            }

            // Define what settings exist for RabbitMQ.
            _pxCore = _xdoc.SelectSingleNode("configuration/px.core");
            // Throws when px.core is missing, because _pxCore is used without a null check.
            _rabbitSettings = _pxCore.SelectSingleNode("rabbitMQSettings");
            if (_rabbitSettings != null)
            {
                this.IsRabbitMQConfigured = true;
            }

            if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, "QueueType", out string queueType))
            {
                // Matching is exact and case-sensitive, so "rabbitmq" leaves the queue disabled.
                this.IsRabbitMQEnabled = string.IsNullOrEmpty(queueType) == false && queueType.Equals("RabbitMQ");
            }

            var secureCompany = false;
            // A missing or non-boolean secureCompanyID attribute falls back to false.
            if (bool.TryParse(XmlCommandWrapper.GetXmlAttribute(_xdoc, "configuration/px.core/pxdatabase/providers/add[@name='PXSqlDatabaseProvider']/@secureCompanyID")?.Value, out var parsedSecureCompany))
            {
                secureCompany = parsedSecureCompany;
            }

            // The provider type attribute is required; if it is absent, reading _dbProvider.Value
            // below throws.
            _dbProvider = XmlCommandWrapper.GetXmlAttribute(_xdoc, "configuration/px.core/pxdatabase/providers/add[@name='PXSqlDatabaseProvider']/@type");

            // A missing companyID becomes an empty string rather than null.
            var companyID = XmlCommandWrapper.GetXmlAttribute(_xdoc, "configuration/px.core/pxdatabase/providers/add[@name='PXSqlDatabaseProvider']/@companyID")?.Value ?? string.Empty;

            SetParameters(
                XmlCommandWrapper.GetConnectionString(_xdoc),
                secureCompany,
                companyID,
                _dbProvider.Value
                );
        }

        /// <summary>
        /// Writes straight to disk; the CompanyID property keeps its old value until SetParameters
        /// is called again.
        /// </summary>
        public void SetCompanyID(string value)
        {
            // Throws if the companyID attribute does not already exist, because only an existing
            // attribute is set.
            XmlCommandWrapper.SetXmlAttribute(this._xdoc, "configuration/px.core/pxdatabase/providers/add[@name='PXSqlDatabaseProvider']/@companyID", value);
            this.Save();
        }

        public void SetSecureCompany(string value)
        {
            XmlCommandWrapper.SetXmlAttribute(this._xdoc, "configuration/px.core/pxdatabase/providers/add[@name='PXSqlDatabaseProvider']/@secureCompanyID", value);
            this.Save();
        }

        /// <summary>
        /// Restores the everything that needs restoring for the current version so that you don't have to do things
        /// like add MachinKey and TemporaryAspFolder.
        /// </summary>
        public MigrationStatus RestoreWebConfig(string nodeJsPath, string npmCachePath, string nodeTempPath)
        {
            // The migration runs on this instance's document, and the NodeJS values are passed as
            // options rather than read from the file.
            WebMigrationOptions migrationParms = new WebMigrationOptions(this._webconfigPath, this._xdoc)
            {
                NodeJsPath = nodeJsPath,
                NpmCachePath = npmCachePath,
                NodeTempPath = nodeTempPath
            };
            return MigrationCore.RunMigration(migrationParms);
        }

        /// <summary>
        /// A method to configure a new Web.config based on a very sandard WebConfig and a <c>Dictionary</c> of <c>appSettings</c>'s.
        /// </summary>
        /// <param name="specialFolders">
        /// A <c>Dictionary<string,string></c> containing <c>appSettings</c> keys and values to be inserted into the Web.Config file.
        /// </param>
        /// <param name="configParams">
        /// A class that contains current database metadata, including the connection string itself.
        /// </param>
        /// <param name="isPortal">Indicates whether or not this is a Legacy Portal so that proper membership settings are configured.</param>
        /// <param name="isModernPortal">Indicates whether or not this is a Modern Portal</param>
        /// <param name="debugToolsInstalled">Indicates whether or not the User selected for Debug tools to be installed.</param>
        /// <param name="nodeJsPath">The path to the NodeJS installation.</param>
        /// <param name="npmCachePath">The path to the folder which stores the npmjs cache.</param>

        public void Configure(WebConfigParameters configParams,
                              Dictionary<string, string> specialFolders,
                              bool isDbLess,
                              bool isPortal,
                              bool isModernPortal,
                              bool debugToolsInstalled,
                              string nodeJsPath,
                              string npmCachePath,
                              string nodeTempPath)
        {
            // Ignored keys are written separately or set from scratch instead of being copied from
            // the folder list.
            foreach (var specialFolder in specialFolders)
            {
                // Entries are added without checking for an existing key, so a key that is already
                // present ends up in the file twice.
                if (_ignoredSpecialFolders.Contains(specialFolder.Key))
                    continue;

                XmlCommandWrapper.AddApplicationSettings(_xdoc, specialFolder.Key, specialFolder.Value);
            }

            // Without a database the existing provider type and connection string are left as they
            // are.
            if (!isDbLess)
            {
                _dbProvider.Value = configParams.DBProvider;
                XmlCommandWrapper.SetConnectionString(_xdoc, configParams.ConnectionString);
            }

            // The npm cache and temp values are written alongside the path even when they are
            // null.
            if (nodeJsPath != null)
            {
                XmlCommandWrapper.AddApplicationSettings(_xdoc, "NodeJs:NodeJsPath", nodeJsPath);
                XmlCommandWrapper.AddApplicationSettings(_xdoc, "NodeJs:NpmCachePath", npmCachePath);
                XmlCommandWrapper.AddApplicationSettings(_xdoc, "NodeJs:NodeTempPath", nodeTempPath);
            }

            // Each of these calls saves the file, so the file is written several times while the
            // rest of this method runs.
            this.SetCompanyID(configParams.CompanyID);
            this.SetSecureCompany(configParams.SecureCompany.ToString());

            if (isPortal || isModernPortal)
            {
                // Only the first membership provider gets guest access; appending to a provider
                // that already has enableGuestAccess replaces its value.
                var memberShipNode = _xdoc.SelectSingleNode("configuration/location[@inheritInChildApplications='false']/system.web/membership/providers/add");
                var attribute = _xdoc.CreateAttribute("enableGuestAccess");
                attribute.Value = "true";
                memberShipNode.Attributes.Append(attribute);
            }
            if (isPortal)
            {
                XmlCommandWrapper.AddApplicationSettings(_xdoc, "PortalSiteID", "CustomerPortal-1");
            }
            if (isModernPortal)
            {
                // Any old entry is removed first so the key appears only once with the new value.
                if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, "WebAppMode", out _))
                    XmlCommandWrapper.RemoveAppSettingByKey(_xdoc, "WebAppMode");
                XmlCommandWrapper.AddApplicationSettings(_xdoc, "WebAppMode", "Portal");
                // Multi-site mode is left unchanged when existing cluster or session settings rule
                // it out.
                if (!MultiSiteModeMigration.IsMultiSiteModeSkippedByExistingClusterOrSessionSettings(_xdoc))
                {
                    if (XmlCommandWrapper.TryGetAppSettingValueByKey(_xdoc, "IsMultiSiteMode", out _))
                        XmlCommandWrapper.RemoveAppSettingByKey(_xdoc, "IsMultiSiteMode");
                    XmlCommandWrapper.AddApplicationSettings(_xdoc, "IsMultiSiteMode", true.ToString());
                }
            }         

            // Configure debug tools.
            var systemWebCompilation = _xdoc.SelectSingleNode("configuration/system.web/compilation");
            // Throws if the compilation element has no debug attribute.
            systemWebCompilation.Attributes["debug"].Value = debugToolsInstalled.ToString();

            // Regenerate Web.Config MachineKeys
            XmlCommandWrapper.SetXmlAttribute(this._xdoc, "configuration/location[@inheritInChildApplications='false']/system.web/machineKey/@validationKey", SecurityHelper.GenerateValidationKey());
            // New keys are written on each call, so anything protected by the earlier keys can no
            // longer be read with them.
            XmlCommandWrapper.SetXmlAttribute(this._xdoc, "configuration/location[@inheritInChildApplications='false']/system.web/machineKey/@decryptionKey", SecurityHelper.GenerateDecryptionKey());

            // Configure TemporaryAspFolder.
            var folderNode = _xdoc.CreateAttribute("tempDirectory");
            // The dictionary must contain the temp-folder key or this lookup throws; this is the
            // only place that value is written.
            folderNode.Value = specialFolders[ASP_TEMP_FOLDER_KEY];
            systemWebCompilation.Attributes.Append(folderNode);

            this.Save();
        }

        /// <summary>
        /// The method sets the RabbitMq parameters to Web.config
        /// </summary>
        /// <param name="o">RabbitMQOptions</param>
        /// <param name="userName">RabbitMq UserName</param>
        /// <param name="password">RabbitMq Password</param>
        public void ConfigureRabbitSettings(IRabbitMQOptions o, string userName, string password)
        {
            // Removes the old settings element so the file never holds two of them.
            if (this.IsRabbitMQConfigured)
            {
                this._pxCore.RemoveChild(this._rabbitSettings);
            }

            Serilog.Log.Information("Add Application setting for RabbitMQ");
            // Existing queue and storage types are kept, so an explicit non-RabbitMQ QueueType
            // stays as it is.
            if (!XmlCommandWrapper.TryGetAppSettingValueByKey(this._xdoc, "QueueType", out string _))
            {
                XmlCommandWrapper.AddApplicationSettings(this._xdoc, "QueueType", "RabbitMQ");
            }
            if (!XmlCommandWrapper.TryGetAppSettingValueByKey(this._xdoc, "StorageType", out string _))
            {
                XmlCommandWrapper.AddApplicationSettings(this._xdoc, "StorageType", "FileStorage");
            }

            Serilog.Log.Information("Create rabbitMQSettings in px.core");
            XmlElement settings = this._xdoc.CreateElement("rabbitMQSettings");
            // All three queues share the same host, credentials and SSL settings.
            settings.AppendChild(this.CreateRabbitElement(o, "eventQueue", userName, password));
            settings.AppendChild(this.CreateRabbitElement(o, "primaryQueue", userName, password));
            settings.AppendChild(this.CreateRabbitElement(o, "commerceQueue", userName, password));
            // IsRabbitMQConfigured and the stored node still describe the state at load time, so a
            // second call would try to remove a node that is already gone.
            this._pxCore.AppendChild(settings);

            this.Save();
        }

        /// <summary>
        /// The method sets the NodeJS Options.
        /// </summary>
        /// <param name="o">NodeJSOptions</param>
        public void ConfigureNodeJsSettings(INodeJsOptions o)
        {
            Dictionary<string, string> nodeSettingsDict = new Dictionary<string, string>();

            nodeSettingsDict.Add("NodeJs:NodeJsPath", o.PathToNodeJsRoot);
            nodeSettingsDict.Add("NodeJs:NpmCachePath", o.PathToNpmCache);
            nodeSettingsDict.Add("NodeJs:NpmRegistry", o.RegistryUri);

            // Null options are skipped and keep their current settings; a non-null value replaces
            // the old entry.
            foreach (var nodeSettings in nodeSettingsDict.Where(f => f.Value != null))
            {
                if (XmlCommandWrapper.TryGetAppSettingValueByKey(this._xdoc, nodeSettings.Key, out string _))
                {
                    XmlCommandWrapper.RemoveAppSettingByKey(this._xdoc, nodeSettings.Key);
                }

                XmlCommandWrapper.AddApplicationSettings(this._xdoc, nodeSettings.Key, nodeSettings.Value);
            }

            this.Save();
        }

        private XmlElement CreateRabbitElement(IRabbitMQOptions options, string elementName, string userName, string password)
        {
            XmlElement result = this._xdoc.CreateElement(elementName);
            result.SetAttribute("hostName", options.HostUrl.Replace("http://", "").Replace("https://", "").Replace("amqp://", "").Replace("amqps://", ""));
            result.SetAttribute("port", options.Port.ToString());
            result.SetAttribute("virtualHost", options.VirtualHost);
            result.SetAttribute("userName", userName);
            result.SetAttribute("password", password);
            // SSL is forced on for port 5671 even when UseSSL is false.
            if((options.UseSSL.HasValue && options.UseSSL.Value) || options.Port == 5671) //AMQP secure port
                result.SetAttribute("ssl", "true");
            return result;
        }


        /// <summary>
        /// Saves the Web.config to the same path it was loaded from using UTF-8 encoding.
        /// </summary>
        private void Save()
        {
            // Passing false leaves out the UTF-8 byte-order mark.
            var encoding = new System.Text.UTF8Encoding(false);

            var settings = new System.Xml.XmlWriterSettings
            {
                Encoding = encoding,
                Indent = true
            };

            using (var writer = XmlWriter.Create(_webconfigPath, settings))
            {
                _xdoc.Save(writer);
            }
        }

        /// <summary> Metadata folders to be set from scratch.</summary>
        private static readonly ISet<string> _ignoredSpecialFolders = new HashSet<string>
        {
            ASP_TEMP_FOLDER_KEY,
            NPM_CACHE_KEY,
            NODE_TEMP_KEY,
        };
    }
}
