using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;

using JALMEFEN.DbServices.Model.DbReports;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.DbmsBase.Simulation;
using JALMEFEN.DbServices.Points.MsSql.NativeMetadata;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Points.MsSql
{
	/// <summary>
	/// Point for a Microsoft SQL Server (or Azure SQL) database: parses the connection string,
	/// reads the server's edition and version, checks settings and reads logins, users and rights.
	/// Server-level work connects to master.
	/// </summary>
	public class PointMsSqlServer : PointDbmsBase
	{
		public const string DefaultSchemaName = "dbo";
		private const string MasterDatabase = "master";
		private const string RecordStatusPartitionScheme = "DatabaseRecordStatusPartition";

		/// <summary>
		/// SQL Server 2008: the first version with the DATE, TIME and DATETIME2 types the scripter
		/// writes.
		/// </summary>
		public static readonly Version SqlMinVersion = new Version(10, 0);

		/// <summary>
		/// SQL Server 2016 SP1, from which every edition can partition tables.
		/// </summary>
		private static readonly Version PartitioningInAllEditionsVersion = new Version(13, 0, 4001);

		/// <summary>
		/// Built without a server: a non-Azure edition and a fixed version (SQL Server 2016). It
		/// splits scripts into batches on every platform and renders commands for display.
		/// </summary>
		public static readonly MsSqlScripter GenericScripter = new MsSqlScripter(SqlServerEngineEdition.Standard, new Version(13, 0));

		private static readonly string[] RecoveryModels = { "SIMPLE", "FULL", "BULK_LOGGED" };

		private readonly string dbName;
		private readonly string dbHost;
		private readonly Lazy<SqlServerEngineEdition> engineEdition;
		private readonly Lazy<MsSqlScripter> scripter;
		private readonly Lazy<MsSqlSchemaReader> schemaReader;
		private readonly Lazy<bool> bDbmsFullTextCapable;
		private readonly Lazy<bool> _canCreatePartitions;
		private readonly SchemaTransformerMsSql _schemaTransformer = new SchemaTransformerMsSql();

		/// <param name="connectionString">A SqlClient connection string; Initial Catalog names the database.</param>
		/// <param name="isSimulation">Starts the point in simulation mode, where no command reaches the server.</param>
		/// <param name="enableCompaniesCache">Keeps the list of companies between calls.</param>
		public PointMsSqlServer(string connectionString, bool isSimulation = false, bool enableCompaniesCache = false) : base(false, enableCompaniesCache)
		{
			var builder = new SqlConnectionStringBuilder(connectionString);
			dbName = string.IsNullOrEmpty(builder.InitialCatalog) ? null : builder.InitialCatalog;
			dbHost = builder.DataSource;
			// Server-level queries run in master, which exists before the database does.
			builder.InitialCatalog = MasterDatabase;
			string connectionStringWithoutDb = builder.ConnectionString;

			realAdaperFactory = withoutDb => new DbAdapterMsSql(withoutDb ? connectionStringWithoutDb : connectionString);
			simAdaperFactory = withoutDb => new SimulatedDbAdapter(withoutDb ? "" : "database=" + dbName);
			IsSimulation = isSimulation;

			// PublicationOnly does not keep a failure, so a server that was unreachable once is
			// asked again on the next use.
			engineEdition = new Lazy<SqlServerEngineEdition>(() =>
				int.TryParse(getServerProperty("EngineEdition", true), out int edition) ? (SqlServerEngineEdition)edition : SqlServerEngineEdition.Unknown,
				LazyThreadSafetyMode.PublicationOnly);
			scripter = new Lazy<MsSqlScripter>(() => new MsSqlScripter(engineEdition.Value, DbmsVersion), LazyThreadSafetyMode.PublicationOnly);
			schemaReader = new Lazy<MsSqlSchemaReader>(() => new MsSqlSchemaReader(() => getAdapter(false), scripter.Value, SchemaName), LazyThreadSafetyMode.PublicationOnly);
			// Azure SQL Database has full-text search without reporting an installed component.
			bDbmsFullTextCapable = new Lazy<bool>(() => engineEdition.Value == SqlServerEngineEdition.Azure || getServerProperty("IsFullTextInstalled", true) == "1", LazyThreadSafetyMode.PublicationOnly);
			_canCreatePartitions = new Lazy<bool>(CheckCanCreatePartitions, LazyThreadSafetyMode.PublicationOnly);
		}

		/// <summary>
		/// Host[,port] and catalog from the options; Windows authentication when no user or
		/// password was given.
		/// </summary>
		public static Point fromPointOptions(PointOptions options)
		{
			var builder = new SqlConnectionStringBuilder
			{
				DataSource = options.PortNumber == null ? options.Host : options.Host + "," + options.PortNumber,
				IntegratedSecurity = options.UseDomainAuth
			};
			if (!string.IsNullOrEmpty(options.Catalog))
				builder.InitialCatalog = options.Catalog;
			if (!options.UseDomainAuth)
			{
				builder.UserID = options.UserName ?? string.Empty;
				builder.Password = options.Password ?? string.Empty;
			}
			return new PointMsSqlServer(builder.ConnectionString, false, false);
		}

		public override string DbName => dbName;
		public override string DbHost => dbHost;

		/// <summary>
		/// The schema the application's objects live in; tables are created in it and bulk copies
		/// target it.
		/// </summary>
		public string SchemaName => DefaultSchemaName;

		public override SchemaTransformerBase SchemaTransformer => _schemaTransformer;
		public override SqlScripterBase Scripter => scripter.Value;
		protected override SqlScripterBase ScripterGeneric => GenericScripter;
		public override SchemaReaderBase SchemaReader => schemaReader.Value;

		/// <summary>
		/// An Azure SQL database also carries the SqlAzure flag, so scripts and VM variables can
		/// tell it apart. The edition is read from the server on first use.
		/// </summary>
		public override DbmsPlatform Platform => engineEdition.Value == SqlServerEngineEdition.Azure ? DbmsPlatform.MicrosoftSqlAzure : DbmsPlatform.MicrosoftSql;

		public override ITableAdapter createTableAdapter(YaqlTable table, TableHeader th) => new MsSqlTableAdapter(this, table, th);

		public override ValrirexDbKeeperBase getDbKeeper() => new ValrirexDbKeeperMsSql(this);

		/// <summary>
		/// An empty or blank name counts as created, so no query is made.
		/// </summary>
		protected override bool isDatabaseCreated(string name = null)
		{
			string db = name ?? DbName;
			if (string.IsNullOrWhiteSpace(db))
				return true;
			return selectScalarWithParameters("SELECT 1 FROM sys.databases WHERE name = @name", true, ("@name", db)) != null;
		}

		/// <summary>
		/// SqlClient returns every type as its own CLR value (timestamp as byte[8]), so only NULL
		/// needs mapping.
		/// </summary>
		public override object readColumnInDataReader(IDataReader dr, SqlDbType dataType, int i)
		{
			if (dr.IsDBNull(i))
				return null;
			switch (dataType)
			{
				case SqlDbType.Bit:
					return dr.GetBoolean(i);
				case SqlDbType.UniqueIdentifier:
					return dr.GetGuid(i);
				default:
					return dr.GetValue(i);
			}
		}

		/// <summary>
		/// The ProductVersion is empty only in simulation, where no server answers; the generic
		/// scripter's version stands in then.
		/// </summary>
		protected override (Version VersionValue, string VersionLabel) ParseVersion(string version)
		{
			if (string.IsNullOrEmpty(version))
				return (GenericScripter.dbmsVersion, string.Empty);
			return base.ParseVersion(version);
		}

		public override bool isDbmsFullTextCapable() => bDbmsFullTextCapable.Value;

		public override bool CanCreatePartitions() => _canCreatePartitions.Value;

		/// <summary>
		/// Partitioning needs an edition that has it (Enterprise and Developer, Azure, or any
		/// edition from 2016 SP1) and the right to create the partition scheme: ALTER ANY
		/// DATASPACE in an existing database, or the right to create the database, whose owner the
		/// creator becomes.
		/// </summary>
		private bool CheckCanCreatePartitions()
		{
			var edition = engineEdition.Value;
			bool editionHasPartitions = edition == SqlServerEngineEdition.Enterprise || edition == SqlServerEngineEdition.Azure ||
				edition == SqlServerEngineEdition.ManagedInstance || edition == SqlServerEngineEdition.AzureSqlEdge ||
				DbmsVersion >= PartitioningInAllEditionsVersion;
			if (!editionHasPartitions)
				return false;
			if (DatabaseExists())
				return hasPermission("ALTER ANY DATASPACE", false);
			return hasPermission("CREATE ANY DATABASE", true);
		}

		public override bool IsCorrectSQLServerVersion() => DbmsVersion >= SqlMinVersion;

		/// <summary>
		/// The database is expected to run with READ_COMMITTED_SNAPSHOT, which
		/// CmdDatabaseEnsureSettings turns on. Azure databases are left as they are by that
		/// command, so they pass.
		/// </summary>
		public override bool IsTransactionIsolationModeCorrect()
		{
			if (engineEdition.Value == SqlServerEngineEdition.Azure)
				return true;
			object value = selectScalarWithParameters("SELECT is_read_committed_snapshot_on FROM sys.databases WHERE name = @name", true, ("@name", DbName));
			return value != null && Convert.ToBoolean(value);
		}

		/// <summary>
		/// CmdServerEnsureSettings sets nothing on SQL Server, so there is nothing to check.
		/// </summary>
		public override bool IsServerSettingCorrect() => true;

		#region SQL Server specifics

		/// <summary>
		/// The caller owns the returned open connection and disposes it.
		/// </summary>
		public SqlConnection __giveAwayOpenConnection()
		{
			return ((DbAdapterMsSql)getAdapter()).__giveAwayConnection();
		}

		/// <summary>
		/// Tells whether the partition scheme that MsSqlScripter creates for DatabaseRecordStatus
		/// exists in the database.
		/// </summary>
		public bool IsRecordStatusPartitionExists()
		{
			return selectScalarWithParameters("SELECT 1 FROM sys.partition_schemes WHERE name = @name", false, ("@name", RecordStatusPartitionScheme)) != null;
		}

		/// <summary>
		/// SIMPLE, FULL or BULK_LOGGED; null when the database is not found.
		/// </summary>
		public string getRecoveryMode()
		{
			return selectScalarWithParameters("SELECT recovery_model_desc FROM sys.databases WHERE name = @name", true, ("@name", DbName)) as string;
		}

		/// <summary>
		/// ALTER DATABASE takes the model as a keyword, not a value, so only the three known models
		/// are accepted.
		/// </summary>
		public void setRecoveryMode(string mode)
		{
			string model = RecoveryModels.FirstOrDefault(m => m.Equals(mode?.Trim(), StringComparison.OrdinalIgnoreCase));
			if (model == null)
				throw new ArgumentException("Unknown recovery model: " + mode, nameof(mode));
			using (var adapter = getAdapter(true))
			using (var cmd = adapter.createCommand())
			{
				cmd.CommandText = $"ALTER DATABASE {Scripter.quoteColumn(DbName)} SET RECOVERY {model}";
				DbAdapterBase.CorrectCommand(cmd);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Users of the database (SQL, Windows and external ones, besides the built-in dbo, guest,
		/// INFORMATION_SCHEMA and sys) whose default schema is not the given one.
		/// </summary>
		public IEnumerable<string> getUsersThatNeedSchemaFix(string schema)
		{
			return selectVectorWithParameters(
				"SELECT name FROM sys.database_principals WHERE type IN ('S', 'U', 'E') AND principal_id > 4 AND (default_schema_name IS NULL OR default_schema_name <> @schema)",
				false, ("@schema", schema));
		}

		/// <summary>
		/// Tables, views and procedures outside the given schema (and outside sys and
		/// INFORMATION_SCHEMA), each telling whether an object of the same name is already in the
		/// given schema.
		/// </summary>
		public override IEnumerable<ObjectInDifferentSchema> getObjectsInDifferentSchema(string rightSchema = "dbo")
		{
			var result = new List<ObjectInDifferentSchema>();
			using (var adapter = getAdapter(false))
			using (var cmd = adapter.createCommand())
			{
				cmd.CommandText = "SELECT o.name, s.name, o.type, CASE WHEN EXISTS (SELECT 1 FROM sys.objects r WHERE r.name = o.name AND r.schema_id = SCHEMA_ID(@schema)) THEN 1 ELSE 0 END " +
					"FROM sys.objects o INNER JOIN sys.schemas s ON s.schema_id = o.schema_id " +
					"WHERE o.type IN ('U', 'V', 'P') AND o.is_ms_shipped = 0 AND s.name <> @schema AND s.name NOT IN ('sys', 'INFORMATION_SCHEMA') " +
					"ORDER BY s.name, o.name";
				adapter.AddParameter(cmd, "@schema", rightSchema);
				DbAdapterBase.CorrectCommand(cmd);
				using (var dr = cmd.ExecuteReader())
				{
					while (dr.Read())
					{
						result.Add(new ObjectInDifferentSchema
						{
							Name = dr.GetString(0),
							Schema = dr.GetString(1),
							// char(2), e.g. "U ", as ObjectInDifferentSchema.ToString expects.
							Type = dr.GetString(2),
							CounterPartExistsInDbo = dr.GetInt32(3) == 1
						});
					}
				}
			}
			return result;
		}

		/// <summary>
		/// SERVERPROPERTY as text, e.g. Edition, EngineEdition, ServerName, ProductVersion; null
		/// for an unknown property.
		/// </summary>
		public string getServerProperty(string property, bool databaseInvariant)
		{
			return selectScalarWithParameters("SELECT CONVERT(nvarchar(4000), SERVERPROPERTY(@property))", databaseInvariant, ("@property", property)) as string;
		}

		/// <summary>
		/// A server-wide permission (e.g. CREATE ANY DATABASE) or one on the current database (e.g.
		/// EXECUTE), as HAS_PERMS_BY_NAME evaluates it, implied permissions included.
		/// </summary>
		public bool hasPermission(string permission, bool serverwide)
		{
			return serverwide
				? isOne(selectScalarWithParameters("SELECT HAS_PERMS_BY_NAME(NULL, NULL, @permission)", true, ("@permission", permission)))
				: isOne(selectScalarWithParameters("SELECT HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', @permission)", false, ("@permission", permission)));
		}

		#endregion

		private static bool isOne(object value)
		{
			return value != null && Convert.ToInt32(value) == 1;
		}

		/// <summary>
		/// The first column of the first row, or null for no row or NULL.
		/// </summary>
		private object selectScalarWithParameters(string query, bool databaseInvariant, params (string Name, object Value)[] parameters)
		{
			using (var adapter = getAdapter(databaseInvariant))
			using (var cmd = adapter.createCommand())
			{
				cmd.CommandText = query;
				foreach (var (name, value) in parameters)
					adapter.AddParameter(cmd, name, value ?? DBNull.Value);
				DbAdapterBase.CorrectCommand(cmd);
				object result = cmd.ExecuteScalar();
				return result == null || result == DBNull.Value ? null : result;
			}
		}

		private List<string> selectVectorWithParameters(string query, bool databaseInvariant, params (string Name, object Value)[] parameters)
		{
			var result = new List<string>();
			using (var adapter = getAdapter(databaseInvariant))
			using (var cmd = adapter.createCommand())
			{
				cmd.CommandText = query;
				foreach (var (name, value) in parameters)
					adapter.AddParameter(cmd, name, value ?? DBNull.Value);
				DbAdapterBase.CorrectCommand(cmd);
				using (var dr = cmd.ExecuteReader())
				{
					while (dr.Read())
						result.Add(dr.IsDBNull(0) ? null : dr.GetString(0));
				}
			}
			return result;
		}
	}
}
