/*
 * Builds an in-memory picture of a database installation package from disk. Construction first
 * registers every data-folder subfolder that holds recognised data files as a data type. It then
 * loads each top-level *.adc XML file in the root folder, the named config first, and sends each
 * top-level section to a reader that fills the public collections or registers server providers
 * with ProviderLocator. Later files add to or overwrite what earlier files set, and "Clear" nodes
 * wipe what is already collected. After all files, the four built-in company data types are made
 * sure to exist; RescanDeltasFolder can later add upgrade deltas found only as folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using JALMEFEN.BulkInsert.Tools;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Scripting;
using JALMEFEN.DbServices.Points.FileSystem;

namespace JALMEFEN.BulkInsert.Installer.DatabaseSetup
{
	public class DatabasePayloadReader
	{
		protected string _RootPath;
		protected string _DataPath;
		protected string _ConfigName;

		/// <summary>
		/// Filled by the NewCompany node; its ID stays 0, and its Parent defaults to 1 when the
		/// node gives none.
		/// </summary>
		public readonly DefaultCompanyInfo DefaultCompany = new DefaultCompanyInfo(0);
		public readonly DataTypeCollection DataTypes = new DataTypeCollection();
		/// <summary>
		/// Keyed by the integer id attribute of each Company node under NewDatabase; a repeated id
		/// updates the same entry.
		/// </summary>
		public readonly Dictionary<int, DefaultCompanyInfo> DefaultDatabase = new Dictionary<int, DefaultCompanyInfo>();
		/// <summary>
		/// Keyed by "path:scriptType" with case ignored, so one file listed twice with the same
		/// script type yields a single entry.
		/// </summary>
		public readonly Dictionary<string, SchemaFileInfo> SchemaFiles = new Dictionary<string, SchemaFileInfo>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Keyed by the source version an upgrade starts from, with case ignored.
		/// </summary>
		public readonly Dictionary<string, DataUpgradeDelta> Deltas = new Dictionary<string, DataUpgradeDelta>(StringComparer.InvariantCultureIgnoreCase);
		public readonly List<DataVersion> ComponentVersions = new List<DataVersion>();
		public readonly List<string> KnownVersions = new List<string>();

		public DatabasePayloadReader(string databasePath, string mainConfig, string dataPath)
		{
			_RootPath = databasePath;
			_DataPath = dataPath;
			_ConfigName = mainConfig;
			// All collections are filled during construction, so callers can read the public
			// fields right after creating the reader.
			Prefetch();
		}

		/// <summary>
		/// Collects DataTypes and other database settings from the *.adc file in the installation root folder.
		/// </summary>
		public void Prefetch()
		{
			PrefetchDataTypes();
			// Only the root folder itself is searched, not its subfolders.
			var files = Directory.GetFiles(_RootPath, "*.adc", SearchOption.TopDirectoryOnly);
			//make sure that the specified config file is processed first so to involve all potentially needed configuration parts first
			for (int i = 0; i < files.Length; i++)
			{
				var item = files[i];
				// GetFiles returns paths that start with _RootPath, so the whole returned path
				// string is compared, with case ignored; no match leaves the order unchanged.
				if (item.Equals(_ConfigName, StringComparison.InvariantCultureIgnoreCase))
				{
					for (int j = i; j > 0; j--)					// shift all prior items down by one
						files[j] = files[j - 1];
					// Example: with files [a, b, cfg] and cfg matching at i = 2, the shift gives
					// [a, a, b] and this line makes it [cfg, a, b].
					files[0] = item;
					break;
				}
			}

			// Sections are read in file order, so for single-valued settings such as
			// DefaultCompany the last file to set them wins.
			foreach (var adcfilepath in files)
			{
				// A null XmlResolver keeps the load from resolving external entities or DTDs.
				XmlDocument doc = new XmlDocument { XmlResolver = null };
				doc.Load(adcfilepath);
				foreach (XmlNode node in XMLHelper.GetChildNodes(doc.DocumentElement))
				{
					if ("Servers".Equals(node.Name, StringComparison.OrdinalIgnoreCase))
						PrefetchServers(node);
					if ("DataTypes".Equals(node.Name, StringComparison.InvariantCultureIgnoreCase))
						foreach (XmlNode dt in XMLHelper.GetChildNodes(node))
							PrefetchDataTypes(dt);
					if ("ComponentVersions".Equals(node.Name, StringComparison.InvariantCultureIgnoreCase))
						foreach (XmlNode dt in XMLHelper.GetChildNodes(node))
							PrefetchProductVersion(dt);
					if ("Schema".Equals(node.Name, StringComparison.InvariantCultureIgnoreCase))
						PrefetchSchemaFiles(node);
					if ("DefaultConfiguration".Equals(node.Name, StringComparison.InvariantCultureIgnoreCase))
						foreach (XmlNode child in XMLHelper.GetChildNodes(node))
						{
							if (string.Equals(child.Name, "NewDatabase", StringComparison.InvariantCultureIgnoreCase))
								PrefetchDefaultDatabase(child);
							if (string.Equals(child.Name, "NewCompany", StringComparison.InvariantCultureIgnoreCase))
								PrefetchDefaultCompany(child);
						}
					if ("UpgradeDelta".Equals(node.Name, StringComparison.InvariantCultureIgnoreCase))
						foreach (var delta in XMLHelper.GetChildNodes(node).Select(PrefetchUpgradeDelta))
							Deltas.Add(delta.SourceVersion, delta);
					if ("KnownVersions".Equals(node.Name, StringComparison.InvariantCultureIgnoreCase))
					{
						foreach (XmlNode child in XMLHelper.GetChildNodes(node))
						{
							// Unlike the other checks, this name match is ordinal and
							// case-sensitive.
							if (child.Name.Equals("Version"))
							{
								foreach (XmlNode item in child.ChildNodes)
								{
									// Adds the Value of each child node; for a text node this is
									// its text.
									KnownVersions.Add(item.Value);
								}
							}
						}
					}
				}
			}
			// Runs after all files so that a DataTypes "Clear" cannot remove the built-in company
			// entries.
			FillDefaultDataTypes();
		}

		private void PrefetchProductVersion(XmlNode node)
		{
			if (node.Name.Equals("Version", StringComparison.InvariantCultureIgnoreCase))
			{
				string type = XMLHelper.TryGetAttributeValue(node, "type");
				string value = XMLHelper.TryGetAttributeValue(node, "value");
				string product = XMLHelper.TryGetAttributeValue(node, "name");
				
				// Versions missing either type or value are skipped silently; the name may be
				// null.
				if (!String.IsNullOrWhiteSpace(type) && !String.IsNullOrWhiteSpace(value))
				{
					DataVersion version = new DataVersion();
					version.Version = value;
					// Enum.Parse throws when type does not name a ComponentType member.
					version.ComponentType = (ComponentType)Enum.Parse(typeof(ComponentType), type);
					version.ComponentName = product;

					ComponentVersions.Add(version);
				}
			}
		}

		private DataUpgradeDelta PrefetchUpgradeDelta(XmlNode child)
		{
			var sourceVersion = XMLHelper.GetAttributeValue(child, "from");
			var result = new DataUpgradeDelta(sourceVersion);
			foreach (var item in XMLHelper.GetChildNodes(child))
			{
				var type = XMLHelper.GetAttributeValue(item, "type");
				var pathAttr = XMLHelper.GetAttribute(item, "path");
				var path = pathAttr == null ? type : pathAttr.Value;
				// Example: from="5.1" and type="Demo" with no path gives Delta\5.1\Demo under the
				// root; a repeated type in one delta throws from Dictionary.Add.
				result.Companies.Add(type, Path.Combine(_RootPath, "Delta", sourceVersion, path));
			}
			return result;
		}

		private void FillDefaultDataTypes()
		{
			// Each missing built-in type gets an empty folder, so its Directory.Exists check fails
			// and Empty is true; Master is not added here.
			if (DataTypes.SystemCompany == null)
				DataTypes.Add(DataTypeCollection._COMPANY_SYSTEM, new DataTypeInfo(DataTypeCollection._COMPANY_SYSTEM, string.Empty, ExecuteConditions.None));
			if (DataTypes.UserCompany == null)
				DataTypes.Add(DataTypeCollection._COMPANY_CUSTOM, new DataTypeInfo(DataTypeCollection._COMPANY_CUSTOM, string.Empty, ExecuteConditions.None));
			if (DataTypes.DemoCompany == null)
				DataTypes.Add(DataTypeCollection._COMPANY_DEMO, new DataTypeInfo(DataTypeCollection._COMPANY_DEMO, string.Empty, ExecuteConditions.None));
			if (DataTypes.TrialCompany == null)
				DataTypes.Add(DataTypeCollection._COMPANY_TRIAL, new DataTypeInfo(DataTypeCollection._COMPANY_TRIAL, string.Empty, ExecuteConditions.None));
			// SystemCompany cannot be null here because the lines above add it when missing;
			// marking it Hidden and Always keeps it out of AvailableDataTypes.
			DataTypes.SystemCompany.Hidden = true;
			DataTypes.SystemCompany.Execution = ExecuteConditions.Always;
		}

		/// <summary>
		/// Read supported DBMS server types and their attributes from the *.adc config file.
		/// </summary>
		/// <param name="parent">The root node to look for the <code>Server</code> 'Add' and 'Clear' nodes in</param>
		/// <remarks>
		/// <para>Following attributes can be read for each server node:
		/// <list type="table">
		/// <listheader>
		/// <term>Name</term>
		/// <description>Description</description>
		/// </listheader>
		/// <item>
		/// <term>id</term>
		/// <description>unique DBMS server identifier</description>
		/// </item>
		/// <item>
		/// <term>platform</term>
		/// <description><see cref="DbmsPlatform"/> defines set of implementations to work with DBMS</description>
		/// </item>
		/// <item>
		/// <term>name</term>
		/// <description>(deprecated) the identification name. If it was not specified, the id is used instead</description>
		/// </item>
		/// <item>
		/// <term>providerClass</term>
		/// <description>(optional) which specific DbmsScriptProvider to use to connect to the DBMS</description>
		/// </item>
		/// <item>
		/// <term>installerClass</term>
		/// <description>(optional) which specific DbmsScriptProvider to use to connect to the DBMS while using Admin rights.
		/// </description>
		/// </item>
		/// <item>
		/// <term>sspi</term>
		/// <description>(optional) says if Windows SSPI can be used for authentication while connecting to the DBMS server</description>
		/// </item>
		/// <item>
		/// <term>localhost</term>
		/// <description>(optional) client machine specified when connecting to the DBMS server</description>
		/// </item>
		/// </list>
		/// </para>
		/// </remarks>
		protected void PrefetchServers(XmlNode parent)
		{
			// "Clear" and "Add" children act in document order, so a Clear drops providers
			// registered by earlier nodes and earlier files.
			foreach (XmlNode child in XMLHelper.GetChildNodes(parent))
			{
				if (String.Equals(child.Name, "Clear", StringComparison.InvariantCultureIgnoreCase))
					ProviderLocator.Clear();
				if (String.Equals(child.Name, "Add", StringComparison.InvariantCultureIgnoreCase))
				{
					string id = XMLHelper.TryGetAttributeValue(child, "id");
					// Entries without an id are skipped silently, while a missing or unparsable
					// platform aborts the whole read.
					if (string.IsNullOrWhiteSpace(id))
						continue;

					string p = XMLHelper.TryGetAttributeValue(child, "platform");
					DbmsPlatform platform;
					if (string.IsNullOrWhiteSpace(p) || !Enum.TryParse(p, out platform))
						throw new InvalidOperationException("Unknown or missing 'platform' attribute. The value found is: " + p);

					// The display name falls back to the id when no name attribute is present.
					string name = XMLHelper.TryGetAttributeValue(child, "name") ?? id;

					string importProvider = XMLHelper.TryGetAttributeValue(child, "providerClass");
					string installerProvider = XMLHelper.TryGetAttributeValue(child, "installerClass");
					var service = new DbmsProviderService(id, platform)
					{ DisplayName = name };
					if (importProvider != null)
						service.pxDataProviderFullClassName = importProvider;
					if (installerProvider != null)
						service.installerClassName = installerProvider;
					bool canSspi;
					// A missing or non-boolean sspi value leaves canUseSSPI at the service's own
					// default.
					if (bool.TryParse(XMLHelper.GetAttributeValue(child, "sspi"), out canSspi))
						service.canUseSSPI = canSspi;
					string host = XMLHelper.GetAttributeValue(child, "localhost");
					if (!string.IsNullOrEmpty(host))
						service.localhost = host;

					ProviderLocator.registerProvider(service, false);
				}
			}
		}

		/// <summary>
		/// Retrieve supported data package types for schema and data installation and upgrade
		/// </summary>
		protected void PrefetchDataTypes()
		{
			// A missing data folder is not an error; the data types then come only from *.adc
			// files and the built-in defaults.
			DirectoryInfo info = new DirectoryInfo(_DataPath);
			if (!info.Exists)
				return;
			foreach (var sub in info.GetDirectories())
				if (PointFileSystem.formats.Any(f => f.Value.IsFoundInFolder(sub.FullName, SearchOption.AllDirectories)))
				{
					// A Manifest.xml at the subfolder's top level marks the package as both a
					// snapshot and a customization.
					bool isOONumbered = sub.GetFiles("Manifest.xml").Any();
					var dti = new DataTypeInfo(sub.Name, sub.FullName, ExecuteConditions.Install)
					{
						Snapshot = isOONumbered,
						Customization = isOONumbered,
					};
					// Entries are keyed by folder name; *.adc Data nodes with the same name later
					// adjust them rather than replace them.
					DataTypes.Add(sub.Name, dti);
				}
		}

		protected void PrefetchDataTypes(XmlNode node)
		{
			if (String.Equals(node.Name, "Clear", StringComparison.InvariantCultureIgnoreCase))
				DataTypes.Clear();
			if (String.Equals(node.Name, "Data", StringComparison.InvariantCultureIgnoreCase))
			{
				var name = XMLHelper.TryGetAttributeValue(node, "name");
				if (string.IsNullOrWhiteSpace(name))
					return;
				var path = XMLHelper.TryGetAttributeValue(node, "path");
				if (string.IsNullOrWhiteSpace(path))
					return;
				// Relative paths are resolved against the data folder, not the root folder.
				if (!Path.IsPathRooted(path))
					path = Path.Combine(_DataPath, path);
				DataTypeInfo dti;
				// When the name already exists the given path is ignored and only the attributes
				// below are applied to the existing entry; a new entry takes Always or None from
				// whether its folder holds files.
				if (!DataTypes.TryGetValue(name, out dti))
					DataTypes.Add(name, dti = new DataTypeInfo(name, path));

				ExecuteConditions ec;
				// Each attribute changes the entry only when it parses; missing or invalid values
				// keep the current setting.
				if (Enum.TryParse(XMLHelper.TryGetAttributeValue(node, "execute"), out ec))
					dti.Execution = ec;
				bool b;
				if (bool.TryParse(XMLHelper.TryGetAttributeValue(node, "hidden"), out b))
					dti.Hidden = b;
				if (bool.TryParse(XMLHelper.TryGetAttributeValue(node, "snapshot"), out b))
					dti.Snapshot = b;
				if (bool.TryParse(XMLHelper.TryGetAttributeValue(node, "customization"), out b))
					dti.Customization = b;
			}
		}

		/// <summary>
		/// Read files to be executed to install and upgrade DBMS server schema.
		/// </summary>
		/// <param name="parent">The 'Schema' node from '*.adc' file</param>
		protected void PrefetchSchemaFiles(XmlNode parent)
		{
			foreach (var child in XMLHelper.GetChildNodes(parent))
			{
				// After a Clear the child is not a File, so the check below skips to the next
				// child.
				if (String.Equals(child.Name, "Clear", StringComparison.InvariantCultureIgnoreCase))
					SchemaFiles.Clear();
				if (!String.Equals(child.Name, "File", StringComparison.InvariantCultureIgnoreCase))
					continue;
				string sType = XMLHelper.TryGetAttributeValue(child, "scriptType");
				ExecutionMethod method;
				// A missing scriptType parses as invalid too and throws.
				if (!Enum.TryParse(sType, out method))
					throw new ArgumentException("Invalid scriptType found: " + sType);
				string path = XMLHelper.TryGetAttributeValue(child, "path");
				if (string.IsNullOrWhiteSpace(path))
				{
					// These four methods need a file, so a blank path throws; other methods accept
					// an empty path, which Path.Combine turns into the root folder itself.
					if (method == ExecutionMethod.RootFileSql ||
						method == ExecutionMethod.SchemaFirst ||
						method == ExecutionMethod.VirtualSql ||
						method == ExecutionMethod.SchemaLast)
						throw new ArgumentException("path property of 'file' tag in 'schema' section is mandatory");
					path = path ?? string.Empty;
				}
				if (!Path.IsPathRooted(path))
					path = Path.Combine(_RootPath, path);
				string server = XMLHelper.TryGetAttributeValue(child, "serverType");
				if (server != null)
				{
					// A known provider name is replaced by the provider's own name; an unknown one
					// is kept as written.
					var dbService = ProviderLocator.GetProviderByName(server, true);
					if (dbService != null)
						server = dbService.name;
				}
				string custom = XMLHelper.TryGetAttributeValue(child, "Custom");
				// && binds tighter than ||, so the file is custom when the value parses as true in
				// any casing, or is exactly "1".
				bool isCustom = bool.TryParse(custom, out isCustom) && isCustom || custom == "1";

				string key = path + ":" + sType;
				SchemaFileInfo info;
				if (!SchemaFiles.TryGetValue(key, out info))
					SchemaFiles.Add(key, info = new SchemaFileInfo(path, server, method) { IsCustom = isCustom });
				sType = XMLHelper.TryGetAttributeValue(child, "description");
				if (sType != null)
					info.Description = sType;
				sType = XMLHelper.TryGetAttributeValue(child, "execute");
				if (Enum.TryParse(sType, out ExecuteConditions cond))
					info.ExecCondition = cond;
				sType = XMLHelper.TryGetAttributeValue(child, "configuration");
				if (sType != null)
					info.Configuration = ParceConfiguration(sType);
				int weight = XMLHelper.TryGetAttributeValue<int>(child, "weight");
				// Zero or negative weights are ignored, leaving the constructor default of 100 or
				// a value set by an earlier node.
				if (weight > 0)
					info.Weight = weight;
			}
		}

		protected void PrefetchDefaultDatabase(XmlNode parent)
		{
			foreach (XmlNode child in XMLHelper.GetChildNodes(parent))
			{
				if (string.Equals(child.Name, "Company", StringComparison.InvariantCultureIgnoreCase))
				{
					int id;
					// Company nodes with a missing or non-integer id are skipped.
					if (int.TryParse(XMLHelper.TryGetAttributeValue(child, "id"), out id))
					{
						DefaultCompanyInfo defcom;
						if (!DefaultDatabase.TryGetValue(id, out defcom))
						{
							defcom = new DefaultCompanyInfo(id);
							DefaultDatabase.Add(id, defcom);
						}
						// Name and data are overwritten even when absent, so a later node without
						// them resets earlier values to whatever the lookup returns.
						defcom.Name = XMLHelper.TryGetAttributeValue(child, "name");
						defcom.DataCode = XMLHelper.TryGetAttributeValue(child, "data");

						int parentId;
						if (int.TryParse(XMLHelper.TryGetAttributeValue(child, "parent"), out parentId))
							defcom.Parent = parentId;
						else
							defcom.Parent = null;
					}
				}
			}
		}

		protected void PrefetchDefaultCompany(XmlNode node)
		{
			DefaultCompany.Name = XMLHelper.TryGetAttributeValue(node, "name");
			DefaultCompany.DataCode = XMLHelper.TryGetAttributeValue(node, "data");
			string parent = XMLHelper.TryGetAttributeValue(node, "parent");
			int par;
			// Example: parent="3" gives 3, while a missing or non-numeric parent gives 1.
			DefaultCompany.Parent = int.TryParse(parent, out par) ? par : 1;
		}

		/// <summary>
		/// Parses "key:value" pairs separated by semicolons into a dictionary whose keys are
		/// case-sensitive.
		/// </summary>
		protected Dictionary<string, string> ParceConfiguration(string configuration)
		{
			if (string.IsNullOrWhiteSpace(configuration))
				return null;
			Dictionary<string, string> result = new Dictionary<string, string>();
			var parms = configuration.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var line in parms)
			{
				var p = line.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
				// Example: "a:1;b:2;x;c:d:e;a:9" yields {a:9, b:2}; "x" and "c:d:e" do not split
				// into exactly two parts, and a later duplicate key overwrites.
				if (p.Length == 2)
					result[p[0]] = p[1];
			}
			return result;
		}

		public void RescanDeltasFolder()
		{
			string deltaRoot = Path.Combine(_RootPath, "Delta");
			if (!Directory.Exists(deltaRoot))
			{
				// With no Delta folder on disk, every delta is dropped, including those declared
				// in *.adc files.
				Deltas.Clear();
				return;
			}

			foreach (var versionFolder in Directory.EnumerateDirectories(deltaRoot))
			{
				var versionName = Path.GetFileName(versionFolder);
				// Versions already known keep their entries untouched, and entries whose folder
				// has gone are not removed while the Delta folder exists.
				if (!Deltas.ContainsKey(versionName))
				{
					var delta = new DataUpgradeDelta(versionName);
					Deltas.Add(delta.SourceVersion, delta);

					string versionPath = Path.Combine(deltaRoot, versionName);
					foreach (var typeFolder in Directory.EnumerateDirectories(versionPath))
					{
						// EnumerateDirectories returns full paths, so Path.Combine yields typeFolder
						// unchanged.
						string typePath = Path.Combine(versionPath, typeFolder);
						string typeName = Path.GetFileName(typeFolder);
						// Each subfolder name becomes a company type mapped to its full path.
						delta.Companies.Add(typeName, typePath);
					}
				}
			}
		}
	}

	/// <summary>
	/// Data types keyed by name with case ignored; the constants name the built-in company types.
	/// </summary>
	public class DataTypeCollection : Dictionary<string, DataTypeInfo>
	{
		public const string _COMPANY_SYSTEM = "System";
		public const string _COMPANY_CUSTOM = "Custom";
		public const string _COMPANY_MASTER = "Master";
		public const string _COMPANY_DEMO = "Demo";
		public const string _COMPANY_TRIAL = "Trial";

		public DataTypeCollection() : base(StringComparer.InvariantCultureIgnoreCase) { }

		/// <summary>
		/// Excludes types without files, hidden ones and those that always run, such as the system
		/// company.
		/// </summary>
		public IEnumerable<DataTypeInfo> AvailableDataTypes { get { return Values.Where(i => !i.Empty && !i.Hidden && i.Execution != ExecuteConditions.Always); } }
		public IEnumerable<DataTypeInfo> FilledDataTypes { get { return Values.Where(i => !i.Empty); } }

		public DataTypeInfo SystemCompany { get { return GetItemByCode(_COMPANY_SYSTEM); } }
		/// <summary>
		/// Placeholder, represents MasterCompany if no real configuration to be attached to a new company database.
		/// </summary>
		public DataTypeInfo UserCompany { get { return GetItemByCode(_COMPANY_CUSTOM); } }
		public DataTypeInfo MasterCompany { get { return GetItemByCode(_COMPANY_MASTER); } }
		public DataTypeInfo DemoCompany { get { return GetItemByCode(_COMPANY_DEMO); } }
		public DataTypeInfo TrialCompany { get { return GetItemByCode(_COMPANY_TRIAL); } }

		public DataTypeInfo GetItemByCode(string key)
		{
			DataTypeInfo info;
			// Returns null for a blank key or an unknown code instead of throwing.
			if (!string.IsNullOrWhiteSpace(key) && TryGetValue(key, out info))
				return info;
			return null;
		}
	}

	public class DataTypeInfo : IComparable<DataTypeInfo>
	{
		/// <summary>
		/// Computed once in the constructor; later file changes do not update it.
		/// </summary>
		private readonly bool _filesExists = false;

		public string Name { get; private set; }
		public string Folder { get; private set; }
		public bool Hidden { get; set; }
		public bool Customization { get; set; }
		public bool Snapshot { get; set; }
		public bool Localization { get; set; }
		public ExecuteConditions Execution { get; set; }
		/// <summary>
		/// True when the folder held no recognised files at construction or the type is set never
		/// to run.
		/// </summary>
		public bool Empty { get { return !_filesExists || Execution == ExecuteConditions.None; } }

		public DataTypeInfo(string name, string folder)
		{
			Name = name;
			Folder = folder;
			// Only the folder's top level is searched for recognised files.
			_filesExists = Directory.Exists(folder) && PointFileSystem.formats.Any(f => f.Value.IsFoundInFolder(folder, SearchOption.TopDirectoryOnly));
			Execution = _filesExists ? ExecuteConditions.Always : ExecuteConditions.None;
		}

		public DataTypeInfo(string name, string folder, ExecuteConditions execution) : this(name, folder)
		{
			// Overrides the Always or None chosen from the folder contents, so a type created
			// without files can still report Install or Always.
			Execution = execution;
		}

		public override bool Equals(object obj)
		{
			// Equality and ordering use only Name, compared with case ignored.
			return (obj is DataTypeInfo) && CompareTo((DataTypeInfo)obj) == 0;
		}

		public override int GetHashCode()
		{
			return Name != null ? Name.GetHashCode() : 0;
		}

		public int CompareTo(DataTypeInfo other)
		{
			return string.Compare(Name, other.Name, StringComparison.InvariantCultureIgnoreCase);
		}
	}

	public class DataUpgradeDelta
	{
		public readonly string SourceVersion;
		/// <summary>
		/// Maps a company data type to the folder holding its upgrade data for this source version.
		/// </summary>
		public readonly Dictionary<string, string> Companies = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

		public DataUpgradeDelta(string sourceVersion)
		{
			SourceVersion = sourceVersion;
		}
	}

	public class DefaultCompanyInfo
	{
		/// <summary>
		/// Unique database id.
		/// </summary>
		public int ID { get; private set; }
		/// <summary>
		/// Company id to pick the parent company from (for example set empty Master in every new database).
		/// </summary>
		public int? Parent { get; set; }
		/// <summary>
		/// Value suggested to a GUI as a default Company Name.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Table data set tag identifier value, used in the PXDatabaseProvider.resolvers to say which set of data should be fetched.
		/// </summary>
		public string DataCode { get; set; }

		public DefaultCompanyInfo(int id)
		{
			ID = id;
		}

		public string GetKey()
		{
			// Returns the ID in decimal text, e.g. "2".
			return ID.ToString();
		}
	}

	public class SchemaFileInfo
	{
		public int Weight { get; set; }

		/// <summary>
		/// Path to file or a condition to apply to condition-only operations.
		/// </summary>
		public string Path { get; private set; }

		public string Description { get; set; }

		/// <summary>
		/// Can be used to limit operation on some DBMS server types only.
		/// </summary>
		public string ServerType { get; set; }

		public ExecuteConditions ExecCondition { get; set; }

		public ExecutionMethod ExecMethod { get; set; }

		public Dictionary<string, string> Configuration { get; set; }

		public bool IsCustom { get; set; }

		/// <summary>
		/// Weight starts at 100 and the condition at Always unless the *.adc node overrides them.
		/// </summary>
		public SchemaFileInfo(string path, string server, ExecutionMethod method, ExecuteConditions condition = ExecuteConditions.Always)
		{
			Path			= path;
			ServerType		= server;
			ExecMethod		= method;
			ExecCondition	= condition;
			Weight = 100;
		}

		public bool ValidateCondition(IConditionValidator param)
		{
			// Passes when there is no configuration or it has no entry for the validator's name;
			// otherwise the validator compares the configured value.
			return (Configuration == null || !Configuration.ContainsKey(param.Name) || param.CompareValue(Configuration[param.Name]));
		}

		public string GetKey()
		{
			// Example: no server type, method RootFileSql and path C:\db\a.sql give
			// "-RootFileSql-C:\db\a.sql".
			return $"{ServerType ?? string.Empty}-{ExecMethod}-{Path}";
		}

		public bool MeetsServerType(string serverName)
		{
			// A null server type matches every server; otherwise names are compared ordinally with
			// case ignored.
			return ServerType == null || ServerType.Equals(serverName, StringComparison.OrdinalIgnoreCase);
		}
	}
}
