/*
 * Represents a MySQL or MariaDB server and database. It builds adapter factories either from a
 * connection string or from an already open connection and transaction, and exposes the MySQL
 * scripter, schema reader and schema transformer. It answers capability and readiness questions by
 * querying server variables and INFORMATION_SCHEMA. Full-text support, user privileges,
 * partitioning and name case-sensitivity are computed on first use through Lazy fields and then
 * reused for the life of the instance. Other checks, such as hasRightsToRunApplication, query the
 * server on every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlTypes;
using System.Threading;

using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.DbmsBase.Simulation;
using JALMEFEN.DbServices.Points.MySql.NativeMetadata;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Points.MySql
{
	public class PointMySql : PointDbmsBase
	{
		public const string MYSQL = "MySQL Server";

		private readonly MySqlSchemaReader schemaReader;
		private readonly MySqlScripter scripter;
		private readonly SchemaTransformerMySql _schemaTransformer = new SchemaTransformerMySql();
		private readonly Lazy<bool> bDbmsFullTextCapable;
		public readonly Lazy<MySqlPrivileges> userPriviledges;
		private Lazy<bool> _canCreatePartitions;
		private readonly Lazy<int> _lowerCaseTableNames;

		public override SchemaReaderBase SchemaReader => schemaReader;
		public override SqlScripterBase Scripter => scripter;
		protected override SqlScripterBase ScripterGeneric => MySqlScripter.Instance;
		public override SchemaTransformerBase SchemaTransformer => _schemaTransformer;

		/// <summary>
		/// Shared setup for both public constructors. The Lazy fields run no query here; each one
		/// reads the server only when its Value is first requested.
		/// </summary>
		private PointMySql(bool isConnectionExternal) : base(isConnectionExternal, false)
		{
			scripter = MySqlScripter.Instance;
			schemaReader = new MySqlSchemaReader(() => getAdapter(false), scripter);
			// True for server version 5.6 or later. For example, 5.5.40 gives false and 5.7.1
			// gives true.
			bDbmsFullTextCapable = new Lazy<bool>(() => DbmsVersion.CompareTo(new Version(5, 6)) >= 0);
			userPriviledges = new Lazy<MySqlPrivileges>(() =>
			{
				using (var dba = getAdapter(true))
					return MySqlPrivileges.readFromDb(dba);
			});
			_canCreatePartitions = new Lazy<bool>(CheckCanCreatePartitions, LazyThreadSafetyMode.ExecutionAndPublication);
			_lowerCaseTableNames = new Lazy<int>(getLowerCaseTableNames, LazyThreadSafetyMode.ExecutionAndPublication);
		}
		public PointMySql(string connectionString) : this(isConnectionExternal: false)
		{
			// Parameters are keyed case-insensitively, so "database" and "Database" count as the
			// same key. Only the first '=' separates a key from its value.
			var pars = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(par => par.Split(new[] { '=' }, 2)).ToDictionary(k => k[0], v => v[1], StringComparer.OrdinalIgnoreCase);
			// dbName and userName stay null when the connection string lacks the key. A key
			// repeated in any letter case makes ToDictionary throw before this point.
			dbName = pars.TryGetValue(CONN_STRING_DATABASE_KEY, out dbName) ? dbName : null;
			userName = pars.TryGetValue(CONN_STRING_USERNAME_KEY, out userName) ? userName : null;
			pars.Remove("Unicode");
			// If both "Charset" and "Character set" are present, "Charset" wins because it is
			// checked first. The value is always written back under "Character set", with utf8mb4
			// as the default.
			string charSet = pars.TryGetValue("Charset", out charSet) || pars.TryGetValue("Character set", out charSet) ? charSet : null;
			pars.Remove("Charset");
			pars["Character set"] = charSet ?? "utf8mb4";
			pars["Use Affected Rows"] = "false";
			pars["Allow User Variables"] = "true";
			// Contains the same parameters with Database left out. For example,
			// Server=h;Database=d;User Id=u yields Server=h, User Id=u plus the added character
			// set, affected-rows and user-variables settings.
			string connectionStringWithoutDb = string.Join(";", pars.Where(static a => !string.Equals(a.Key, CONN_STRING_DATABASE_KEY, StringComparison.OrdinalIgnoreCase)).Select(static a => a.Key + "=" + a.Value));
			string connectionStringWithDb = string.Join(";", pars.Select(static a => a.Key + "=" + a.Value));
			realAdaperFactory = withoutDb => new DbAdapterMySql(withoutDb ? connectionStringWithoutDb : connectionStringWithDb);
			simAdaperFactory = withoutDb => new SimulatedDbAdapter(withoutDb ? "" : "database=" + dbName);
			// Takes the host from "Server", then "Data source", then "Host", whichever is found
			// first.
			serverName = pars.TryGetValue("Server", out serverName) || pars.TryGetValue("Data source", out serverName) || pars.TryGetValue("Host", out serverName) ? serverName : null;
			// Counts as local for "localhost" in any case, for an exact match on the machine name,
			// or for any address starting with "127.", such as 127.0.0.1.
			isLocalConnection =
				"localhost".Equals(serverName, StringComparison.OrdinalIgnoreCase) ||
				Environment.MachineName.Equals(serverName) ||
				serverName != null && serverName.StartsWith("127.");
		}
		public PointMySql(IDbConnection conn, IDbTransaction tran = null) : this(isConnectionExternal: true)
		{
			dbName = conn.Database;
			userName = null;
			// Both factories ignore withoutDb and wrap the same connection and transaction, so the
			// database cannot be left out on an external connection.
			realAdaperFactory = withoutDb => new DbAdapterMySql(conn, tran);
			simAdaperFactory = withoutDb => new SimulatedDbAdapter(withoutDb ? "" : "database=" + dbName);
		}

		#region InfoAndTools
		/// <summary>
		/// The password segment is omitted when the password is null. A null user still produces an
		/// empty "user id=" entry.
		/// </summary>
		public static string BuildConnectionString(string host, string dbName, string user = null, string password = null)
			=> $"Data source={host};{ CONN_STRING_DATABASE_KEY }={dbName};user id={user};{(password == null ? "" : "password=" + password + ";")}Charset=utf8mb4;Use Affected Rows=false;Allow User Variables=true;";

		public static readonly Version SqlMinVersion = new Version(5, 6, 6);

		public static Point fromPointOptions(PointOptions arg) => new PointMySql(BuildConnectionString(arg.Host, arg.Catalog, arg.UserName, arg.Password));
		#endregion
		#region Schema Management
		public const string CONN_STRING_DATABASE_KEY = "Database";
		public const string CONN_STRING_USERNAME_KEY = "User Id";
		public const int MIN_ALLOWED_PACKET_SIZE = 4;
		/// <summary>
		/// Always throws; tables are created through commands instead.
		/// </summary>
		public void CreateTable(TableHeader toBe, bool forceRecreation = false, bool keepData = true) => throw new InvalidOperationException("Tables should be created via commands");
		protected override bool isDatabaseCreated(string name = null)
		{
			string db = name ?? DbName;
			// A blank or missing name is reported as already created, and no query is run.
			if (string.IsNullOrWhiteSpace(db))
				return true;
			using (var dba = getAdapter(true))
			using (var cmd = dba.createCommand())
			{
				cmd.CommandText = $"SELECT 1 FROM INFORMATION_SCHEMA.SCHEMATA WHERE Schema_Name = {Scripter.quoteLiteral(db)}";
				return cmd.ExecuteScalar() != null;
			}
		}
		private readonly Version MySql8MinSupportedVersion = new Version(8, 0, 3);
		private readonly Version MySql8MinVersion          = new Version(8, 0, 0);
		protected override void prepareToImportData(DbAdapterBase adapter, int expectedQuerySizeMB = 8)
		{
			// The packet size is at least 4 MB. For example, 2 gives 4 MB (4194304 bytes), and the
			// default 8 gives 8388608 bytes.
			int suggestedAllowedPacketSizeMb = Math.Max(MIN_ALLOWED_PACKET_SIZE, expectedQuerySizeMB);
			((DbAdapterMySql)adapter).EnsureMaxAllowedPacket(suggestedAllowedPacketSizeMb * 1024 * 1024);
		}
		public override ValrirexDbKeeperBase getDbKeeper() => new ValrirexDbKeeperMySql(this);

		private bool CheckCanCreatePartitions()
		{
			// for mysql8 native partitioning is supported
			if (DbmsVersion.Major == 8)
				return true;
			// Before MySQL 8, partitioning needs the partition storage-engine plugin to be active.
			// A single returned row is enough to answer true.
			using (var dba = getAdapter(false))
			using (var cmd = dba.createCommand())
			{
				cmd.CommandText = "select 1 FROM INFORMATION_SCHEMA.PLUGINS WHERE PLUGIN_TYPE='STORAGE ENGINE' and PLUGIN_NAME = 'partition' and PLUGIN_STATUS = 'ACTIVE'";
				using (var dr = cmd.ExecuteReader())
					while (dr.Read())
						return true;
			}
			return false;
		}

		public override bool CanCreatePartitions() => _canCreatePartitions.Value;
		public override DbmsPlatform Platform => DbmsPlatform.MySql;
		#endregion

		/// <summary>
		/// Names are case-sensitive only when lower_case_table_names is 0. Values 1 and 2, and an
		/// unreadable variable (taken as 1), all count as case-insensitive.
		/// </summary>
		internal override bool hasCaseSensitiveNames() => _lowerCaseTableNames.Value == 0;
		private int getLowerCaseTableNames() => getVariable<int>("lower_case_table_names") ?? 1;

		#region native
		public List<string> getTriggerNamesThatImplementFKs() => schemaReader.getTriggerNamesThatImplementFKs();

		public override object readColumnInDataReader(IDataReader dr, SqlDbType dataType, int i) => DbAdapterMySql.ReadColumnSt(dr, dataType, i);

		public override bool isDbmsFullTextCapable() => bDbmsFullTextCapable.Value;

		public bool canCreateDatabase() => userPriviledges.Value.canCreateDatabase();

		/// <summary>
		/// A super user can always create procedures. Otherwise binary logging must be off (log_bin
		/// 0), or log_bin_trust_function_creators must be 1. A null variable fails its check.
		/// </summary>
		public bool canCreateStoredProcedures()
		{
            if (userPriviledges.Value.isSuperUser())
                return true;

            var log_bin = this.getVariable<int>("log_bin");
			if (log_bin == 0)
				return true;

            var log_bin_trust_function_creators = this.getVariable<int>("log_bin_trust_function_creators");
			return log_bin_trust_function_creators == 1;
		}

		public bool hasRightsToRunApplication(string dbName)
		{
			MySqlPrivileges privileges = null;
			// Privileges are read fresh here rather than from the cached userPriviledges. All four
			// rights are required on the given database.
			using (var dba = getAdapter(true)) privileges = MySqlPrivileges.readFromDb(dba);
			return privileges.hasDataWriterRights(dbName) && privileges.hasDataReaderRights(dbName) && privileges.hasDataDefinitionAdminRights(dbName) && privileges.hasExecuteRights(dbName);
		}

		public List<Tuple<string, string>> getUsers()
		{
			var users = new List<Tuple<string,string>>();
			using (var dba = getAdapter(true))
			using (var cmd = dba.createCommand())
			{
				// Each returned user and host pair is trimmed of surrounding whitespace before it
				// is added.
				cmd.CommandText = "SELECT DISTINCT `user`, `host` FROM mysql.user";
				using (var dr = cmd.ExecuteReader())
				{
					while (dr.Read())
						users.Add(Tuple.Create(dr.GetString(0).Trim(), dr.GetString(1).Trim()));
				}
			}
			return users;
		}

		public void createUserWithRightsForApplication(string user, string password, string dbName, bool skipCreation, bool isLocalhost = false)
		{
			// The account is bound to localhost or to any host ("%"). The same host is used in
			// CREATE USER and GRANT, so both refer to one account.
			var host = isLocalhost ? "localhost" : "%";
			using (var dba = getAdapter(false))
			using (var cmd = dba.createCommand())
			{
				// With skipCreation set, only the grant and flush run, for an account that already
				// exists.
				if (!skipCreation)
				{
					cmd.CommandText = $"CREATE USER {Scripter.quoteLiteral(user)}@'{host}' IDENTIFIED BY {Scripter.quoteLiteral(password)}";
					cmd.ExecuteNonQuery();
				}
				const string allThisRightsAreNeeded = "CREATE, ALTER, DROP, SELECT, DELETE, INSERT, UPDATE, CREATE TEMPORARY TABLES, EXECUTE";
				// The database name is quoted as an identifier, while the user is quoted as a
				// string literal.
				cmd.CommandText = $"GRANT {allThisRightsAreNeeded} ON {Scripter.quoteColumn(dbName)}.* TO {Scripter.quoteLiteral(user)}@'{host}'";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "FLUSH PRIVILEGES";
				cmd.ExecuteNonQuery();
			}
		}

		// Value of system variable
		private T? getVariable<T>(string name, bool dbInvariant = true) where T: struct => selectScalar<T>($"@@{name}", dbInvariant);
		private string getVariable(string name, bool dbInvariant = true) => selectScalar($"@@{name}", dbInvariant);

		internal readonly bool isLocalConnection;
		public bool isConnectionLocal() => isLocalConnection;
		private readonly string dbName;
		private readonly string userName;
		private readonly string serverName;
		public override string DbName => dbName;
		public override string DbHost => serverName;
		public string getUserFromConnection() => userName;
		public override bool IsCorrectSQLServerVersion() => DbmsVersion >= SqlMinVersion;
		public override bool IsDatabaseReadyToWork(ref List<string> problems)
		{
			if (!IsCorrectSQLServerVersion())
				problems.Add($"MySQL Server version is under {SqlMinVersion.ToString()}.");
			// Versions from 8.0.0 up to but not including 8.0.3 are rejected. For example, 8.0.1
			// adds this problem and 8.0.3 does not.
			if (DbmsVersion >= MySql8MinVersion && DbmsVersion < MySql8MinSupportedVersion)
				problems.Add($"MySQL Server versions 8.0.0 - 8.0.2 are not supported.");
			if (!IsServerSettingCorrect())
				problems.Add("The values of the MySQL Server variables information_schema_stats_expiry and explicit_defaults_for_timestamp have to be 0.");
			// All three checks run before the base checks, so every problem found is collected
			// rather than stopping at the first.
			return base.IsDatabaseReadyToWork(ref problems);
		}

		/// <summary>
		/// Mariadb and MySQL 5.7 and older handling system variable @@tx_isolation we have to distinguish
		/// Mysql8 and above handles system variable @@transaction_isolation and we have to also distinguish request
		/// </summary>
		public override bool IsTransactionIsolationModeCorrect()
		{
			string isolationLevel = IsMariaDB || DbmsVersion < MySql8MinVersion ? selectScalar("@@tx_isolation") : selectScalar("@@transaction_isolation");
			// Compared without regard to case. A null result counts as incorrect.
			return "REPEATABLE-READ".Equals(isolationLevel, StringComparison.OrdinalIgnoreCase);
		}
		public override ITableAdapter createTableAdapter(YaqlTable table, TableHeader th) => new MySqlTableAdapter(this, table, th);
		#endregion
		internal bool IsOldIdentTrigger(Trigger trigger)
		{
			return scripter.IsOldIdentTrigger(trigger);
		}
		internal string GetIdentTriggerDefinition(TableHeader table, Trigger trigger)
		{
			// First throws if no column has an IdentCurrent default.
			TableColumn identColumn = table.Columns.First(c => c.Default.Type == DefaultValueType.IdentCurrent);
			return scripter.ScriptIdentTriggerDefinition(DbmsVersion, trigger.RelatedTable, identColumn.Name);
		}

		public override bool IsServerSettingCorrect()
		{
			// MariaDB and versions below 8.0.3 pass without querying. On newer servers both
			// variables must read exactly 0, and a null value fails.
			if (IsMariaDB || DbmsVersion < MySql8MinSupportedVersion)
				return true;
			int? stats_expiry        = selectScalar<int>("@@information_schema_stats_expiry");
			return stats_expiry == 0 && selectScalar<int>("@@explicit_defaults_for_timestamp") == 0;
		}
		/// <summary>
		/// Ordinal, case-sensitive match on the lowercase text "mariadb" in the version label.
		/// </summary>
		public bool IsMariaDB => DbmsVersionLabel.Contains("mariadb");
        #region forBackup
        /// <summary>
        /// Treats indexes with the MySQL foreign-key or auto-increment index status as special.
        /// </summary>
        public override bool IsSpecialIndex(TableIndex index) => index.Status == TableEntityStatus.IndexForMySqlForeignKey || index.Status == TableEntityStatus.IndexForMySqlAutoIncrement;
        #endregion
	}
}
