/*
 * Connects the shared DBMS point logic to PostgreSQL. It builds real and simulated adapter
 * factories from either a connection string or a caller's connection, and lazily reads the user's
 * privileges to choose a scripter and build the schema reader. It also runs catalog queries for
 * version, isolation level, cast, role and ownership checks, and creates users with grants in the
 * configured schema. The private constructor sets up the lazy values first. The public
 * constructors then fill in the name, host and schema and the adapter factories those lazy values
 * call into.
 */
using Npgsql;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.DbmsBase.Simulation;
using JALMEFEN.DbServices.QueryObjectModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Points.PgSql
{
	public class PointPgSql : PointDbmsBase
	{
        /// <summary>
        /// Used by IsCorrectSQLServerVersion; IsDatabaseReadyToWork and the full-text check compare
        /// against the same 14.0 written inline.
        /// </summary>
        private static readonly Version SqlMinVersion = new Version(14, 0);

		private readonly Lazy<JALMEFEN.DbServices.Points.PgSql.SchemaReader.PgSqlSchemaReader> _schemaReader;
		private readonly Lazy<PgSqlScripter> _scripter;
		private readonly Lazy<bool> _bDbmsFullTextCapable;
		private readonly string _dbName;
		private readonly string _dbHost;
		public override string DbName => _dbName;
		public override string DbHost => this._dbHost;
		private const string DefaultPgSchema = "public";
		/// <summary>
		/// Defaults to public. The connection-string constructor replaces it with the SearchPath
		/// when one is given, and the external-connection constructor keeps the default.
		/// </summary>
		public override string DbSchema { get; } = DefaultPgSchema;
		private readonly SchemaTransformerPgSql _schemaTransformer = new SchemaTransformerPgSql();
		private PointPgSql(bool isConnectionExternal)
			: base(isConnectionExternal, false)
		{
			// Worked out once, on first use, from the server version: 14.0 or later counts as
			// full-text capable.
			_bDbmsFullTextCapable = new Lazy<bool>(() => DbmsVersion.CompareTo(new Version(14, 0)) >= 0);
			// Privileges are queried on first access through getAdapter(true) and then cached for
			// the life of this point; the adapter is disposed straight after the read.
			userPriviledges = new Lazy<PgSqlPrivileges>(()=>
			{
				using DbAdapterBase adapter = getAdapter(true);
				return PgSqlPrivileges.readFromDb(adapter);
			});

			// Reading the scripter forces the privilege query, and a superuser gets the superuser
			// variant. With PublicationOnly, concurrent first calls may each build a value, but
			// only one is kept.
			_scripter = new Lazy<PgSqlScripter>(
				() => this.userPriviledges.Value.IsSuperUser()
					? PgSqlScripter.InstanceWithSuperUserPrivileges
					: PgSqlScripter.Instance,
				System.Threading.LazyThreadSafetyMode.PublicationOnly);

			// The reader receives a factory for fresh adapters with withoutDb false rather than a
			// single adapter. Building it also forces the scripter.
			_schemaReader = new Lazy<JALMEFEN.DbServices.Points.PgSql.SchemaReader.PgSqlSchemaReader>(()=>new JALMEFEN.DbServices.Points.PgSql.SchemaReader.PgSqlSchemaReader(
					() => getAdapter(false), _scripter.Value), System.Threading.LazyThreadSafetyMode.PublicationOnly);
		}

		public PointPgSql(string connectionString)
			: this(false) 
		{
			// Example: Host=h;Database=app;Search Path=s gives DbName app, DbHost h and DbSchema
			// s. A second string, pointed at the postgres database, is then built from the same
			// settings.
			NpgsqlConnectionStringBuilder connectionBuilder = new NpgsqlConnectionStringBuilder(connectionString);
			this._dbName = connectionBuilder.Database;
			this._dbHost = connectionBuilder.Host;
			this.DbSchema = string.IsNullOrEmpty(connectionBuilder.SearchPath) ? DefaultPgSchema : connectionBuilder.SearchPath;
			connectionBuilder.Database = "postgres";
			var connectionStringWithDefaultDb = connectionBuilder.ToString();

			// Each factory call creates a new adapter, and withoutDb picks the postgres-database
			// string or the original one. The simulated factory gets a short descriptor instead of
			// a connection.
			this.realAdaperFactory = withoutDb => new DbAdapterPgSql(withoutDb ? connectionStringWithDefaultDb : connectionString);
			this.simAdaperFactory = withoutDb => new SimulatedDbAdapter(withoutDb ? "postgres" : $"database={_dbName}");
		}

		/// <summary>
		/// Both real-factory branches return adapters over the caller's own connection and
		/// transaction, so withoutDb changes nothing for real adapters, and DbHost stays null.
		/// </summary>
		public PointPgSql(IDbConnection conn, IDbTransaction tran = null) : this(true)
		{
			this._dbName = conn.Database;

			this.realAdaperFactory = withoutDb => new DbAdapterPgSql(conn, tran);

			// No _host external connection
			this.simAdaperFactory = withoutDb => new SimulatedDbAdapter(withoutDb ? "" : $"database={_dbName}");
		}

		public new static Point FromPointOptions(PointOptions options)
		{
			// Domain authentication passes a null user and password, which BuildConnectionString
			// turns into Integrated Security=true with no password part.
			return new PointPgSql(BuildConnectionString(options.Host, options.Catalog, options.UseDomainAuth ? null : options.UserName, options.UseDomainAuth ? null : options.Password, options.PortNumber));
		}

		/// <summary>
		/// Example: host db, catalog app, user u, password p"q, port 5433 gives
		/// Host=db;Database=app;user id="u";password="p""q";port=5433; — a null password or port
		/// simply drops that part.
		/// </summary>
		private static string BuildConnectionString(string host, string dbName, string user = null, string password = null, int? port = null)
		{
			return $@"Host={host};Database={dbName};{(user == null ? "Integrated Security=true;" : "user id=" + QuoteConnectionValue(user) + ";")}{(password == null ? "" : "password=" + QuoteConnectionValue(password) + ";")}{(port == null ? "" : $"port={port};")}";
		}

		/// <summary>
		/// Wraps the value in double quotes and doubles each quote inside it, so a"b becomes
		/// "a""b".
		/// </summary>
		private static string QuoteConnectionValue(string value)
		{
			return "\"" + value.Replace("\"", "\"\"") + "\"";
		}
		public override SchemaTransformerBase SchemaTransformer => _schemaTransformer;

		public override ITableAdapter createTableAdapter(YaqlTable table, TableHeader th)
		{
			return new PgSqlTableAdapter(this, table, th);
		}
		public override SqlScripterBase Scripter => _scripter.Value;

		protected override SqlScripterBase ScripterGeneric => PgSqlScripter.Instance;

		public override SchemaReaderBase SchemaReader => _schemaReader.Value;
		/// <summary>
		/// An empty or whitespace name counts as created. Otherwise the name is matched against
		/// non-template databases ignoring case, with single quotes doubled inside the literal, and
		/// any returned row means it exists.
		/// </summary>
		protected override bool isDatabaseCreated(string name = null)
		{
			string dbName = name ?? DbName;
			if (string.IsNullOrWhiteSpace(dbName))
				return true;

			using DbAdapterBase adapter = getAdapter(true);
			using IDbCommand cmd = adapter.createCommand();
			cmd.CommandText = "SELECT 1 FROM pg_catalog.pg_database WHERE lower(datname) = lower('" + dbName.Replace("'", "''") + "') and datistemplate = false";
			DbAdapterBase.CorrectCommand(cmd);
			return cmd.ExecuteScalar() != null;
		}
		public override object readColumnInDataReader(IDataReader dr, SqlDbType dataType, int i)
        {
			return DbAdapterPgSql.ReadColumnSt(dr,dataType,i);
        }
		/// <summary>
		/// Text starting with SHOW, in any case, is returned as given instead of going through the
		/// base handling.
		/// </summary>
		protected override string maybePrependSelect(string query)
		{
            if (query.IndexOf("SHOW ", StringComparison.OrdinalIgnoreCase) == 0)
				return query;

			return base.maybePrependSelect(query);
		}
		
		public override bool isDbmsFullTextCapable()
		{
			return _bDbmsFullTextCapable.Value;
		}
		public override ValrirexDbKeeperBase getDbKeeper()
		{
			return new ValrirexDbKeeperPgSql(this);
		}
		public override bool CanCreatePartitions()
		{
			return false;
		}
		public override DbmsPlatform Platform => DbmsPlatform.PostgreSql;

		internal override bool hasCaseSensitiveNames()
		{
			return false;
		}
		/// <summary>
		/// With a table name, its quote-escaped name is passed to ident_current_table and the
		/// scalar text returned. With a null or empty name the base implementation answers.
		/// </summary>
		public override string getLastInsertId(string tableName)
		{
			if (!string.IsNullOrEmpty(tableName))
				return selectScalar($"ident_current_table('{tableName.Replace("'", "''")}')", false);

			return base.getLastInsertId();
		}

		public override bool IsCorrectSQLServerVersion()
		{
			return DbmsVersion >= SqlMinVersion;
		}

		/// <summary>
		/// Appends a message for a server below 14.0 and for a default isolation other than read
		/// committed. The returned flag comes from the base check.
		/// </summary>
		public override bool IsDatabaseReadyToWork(ref List<string> problems)
		{
			if (DbmsVersion.CompareTo(new Version(14, 0)) < 0)
			{
				problems.Add("Postgresql Server version is under 14.0.");
			}
			if (!IsTransactionIsolationModeCorrect())
				problems.Add("read committed is not set for current database.");

			return base.IsDatabaseReadyToWork(ref problems);
		}

		public override bool IsTransactionIsolationModeCorrect()
		{
			// SHOW returns the setting as text, and the comparison ignores case, so READ COMMITTED
			// also passes.
			string isolation = selectScalar("SHOW default_transaction_isolation", true);
			return "read committed".Equals(isolation, StringComparison.OrdinalIgnoreCase);
		}

		private bool IsImplicitConvertionsEnabled()
		{
			// Looks for casts between int, bool and bit types that are not implicit ('i'); the check
			// passes only when no such cast is found.
			string query =
				"select 1 from pg_catalog.pg_cast WHERE oid IN (SELECT c.oid FROM pg_catalog.pg_cast c " +
				"inner join pg_catalog.pg_type src ON src.oid = c.castsource " +
				"inner join pg_catalog.pg_type tgt ON tgt.oid = c.casttarget " +
				"WHERE (src.typname ILIKE '%int%' AND tgt.typname ILIKE 'bool%') OR (src.typname ILIKE 'bool%' AND tgt.typname ILIKE '%int%') " +
				"OR (src.typname ILIKE 'bool%' AND tgt.typname ILIKE 'bit%') OR (src.typname ILIKE 'bit%' AND tgt.typname ILIKE 'bool%') " +
				"OR (src.typname ILIKE 'bit%' AND tgt.typname ILIKE '%int')) AND castcontext != 'i'";
			return String.IsNullOrEmpty(selectScalar(query, false));
		}

		private bool IsAppRoleExists()
		{
			string query = "SELECT 1 FROM pg_catalog.pg_roles WHERE rolname = 'valrirex_app'";
			return !String.IsNullOrEmpty(selectScalar(query, false));
		}

		private bool IsAppRoleOwner()
		{
			// The schema must be owned by the valrirex_app role.
			string query = "SELECT 1 FROM pg_namespace WHERE nspname = '" + DbSchema?.Replace("'", "''") + "' and pg_get_userbyid(nspowner) = 'valrirex_app'";
			return !String.IsNullOrEmpty(selectScalar(query, false));
		}

		private bool IsAppRoleAllTablesOwner()
		{
			// Passes only when no table in the schema has an owner other than valrirex_app; an
			// empty schema passes.
			string query = "SELECT 1 FROM pg_tables WHERE schemaname = '" + DbSchema?.Replace("'", "''") + "' AND tableowner <> 'valrirex_app'";
			return String.IsNullOrEmpty(selectScalar(query, false));
		}

        /// <summary>
        /// The checks run left to right and stop at the first failure, so once one fails the later
        /// catalog queries are not sent.
        /// </summary>
        public override bool IsDatabaseHasCorrectSettings()
		{
			return base.IsDatabaseHasCorrectSettings() && 
				IsImplicitConvertionsEnabled() && 
				IsAppRoleExists() && 
				IsAppRoleOwner() &&
				IsAppRoleAllTablesOwner();
		}

		/// <summary>
		/// True when any of the four PostgreSQL checks used by IsDatabaseHasCorrectSettings fails;
		/// the base check takes no part here.
		/// </summary>
		public override bool IsDatabaseNeedsSetsCorrectSettings()
		{
			return !IsImplicitConvertionsEnabled() || !IsAppRoleExists() || !IsAppRoleOwner() || !IsAppRoleAllTablesOwner();
		}
		
		/// <summary>
		/// Filled on first access and shared by the scripter choice and CanCreateDatabase.
		/// </summary>
		private readonly Lazy<PgSqlPrivileges> userPriviledges;
		
		/// <summary>
		/// Reads privileges anew through its own adapter rather than the cached value, so changes
		/// since the first read are seen. The result is the superuser flag.
		/// </summary>
		public bool hasRightsToRunApplication(string dbName)
		{
			PgSqlPrivileges privileges = null;
			using (DbAdapterBase adapter = getAdapter(true))
			{
				privileges = PgSqlPrivileges.readFromDb(adapter);
			}

			return privileges.IsSuperUser();
		}

		public override bool IsServerSettingCorrect()
		{
			return true;
		}

		public List<string> GetLogins()
		{
			// Returns the names listed in pg_user, the catalog view of roles that can log in.
			return SelectVector("SELECT usename FROM pg_catalog.pg_user", true);
		}

		public bool CanCreateDatabase()
		{
			return userPriviledges.Value.CanCreateDatabase();
		}

		/// <summary>
		/// Example: PostgreSQL 14.5 on x86_64 ... loses its first ten characters and is trimmed to
		/// 14.5 on ..., then is cut at the first space to 14.5, and a trailing comma is cut next,
		/// giving Version 14.5. The prefix is removed by length only. The full input text is
		/// returned as the label.
		/// </summary>
		protected override (Version VersionValue, string VersionLabel) ParseVersion(string version)
		{
			string originalVersion = version;

			int firstWordLength = "PostgreSQL".Length;
			version = version.Substring(firstWordLength, version.Length - firstWordLength).Trim();
			int idxSpace = version.IndexOf(" ", StringComparison.Ordinal);
			if (idxSpace > 0)
				version = version.Substring(0, idxSpace).Trim();

			int idxComma = version.IndexOf(",", StringComparison.Ordinal);
			if (idxComma > 0)
				version = version.Substring(0, idxComma).Trim();

			return (Version.Parse(version), originalVersion);
		}

		public bool CanCreateStoredProcedures()
		{
			return true;
		}

		/// <summary>
		/// The arguments go in as text through string.Format, so callers pass names and literals
		/// already quoted, and any brace meant literally in text must be doubled. A failing
		/// statement throws.
		/// </summary>
		internal static void executeFormatted(IDbCommand cmd, string text, params object[] args)
		{
			cmd.CommandText = string.Format(text, args);
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// The statements run in order on one command, so a failure stops the ones after it.
		/// skipCreation lets an existing user just receive the grants.
		/// </summary>
		public void createUserWithRightsForApplication(string user, string password, string dbName, bool skipCreation)
		{
			using (DbAdapterBase adapter = getAdapter(false))
			using (IDbCommand cmd = adapter.createCommand())
			{
				if (!skipCreation)
					executeFormatted(cmd, "CREATE USER {0} WITH PASSWORD {1}", Scripter.quoteDbObjectName(user), Scripter.quoteLiteral(password));

				executeFormatted(cmd, "GRANT CONNECT ON DATABASE {0} TO {1}", Scripter.quoteDbObjectName(dbName), Scripter.quoteDbObjectName(user));
				executeFormatted(cmd, "GRANT CONNECT ON DATABASE {0} TO {1}", Scripter.quoteDbObjectName("postgres"), Scripter.quoteDbObjectName(user));
				executeFormatted(cmd, "GRANT USAGE ON SCHEMA {0} TO {1}", DbSchema, Scripter.quoteDbObjectName(user));
				// The ON ALL grants cover objects already in the schema, while the ALTER DEFAULT
				// PRIVILEGES lines cover objects created later by the role running them.
				executeFormatted(cmd, "GRANT SELECT, INSERT, UPDATE, DELETE, TRUNCATE ON ALL TABLES IN SCHEMA {0} TO {1}", DbSchema, Scripter.quoteDbObjectName(user));
				executeFormatted(cmd, "GRANT USAGE, SELECT ON ALL SEQUENCES IN SCHEMA {0} TO {1}", DbSchema, Scripter.quoteDbObjectName(user));
				executeFormatted(cmd, "GRANT EXECUTE ON ALL ROUTINES  IN SCHEMA {0} TO {1}", DbSchema, Scripter.quoteDbObjectName(user));
				executeFormatted(cmd, "ALTER DEFAULT PRIVILEGES IN SCHEMA {0} GRANT SELECT, INSERT, UPDATE, DELETE, TRUNCATE ON TABLES TO {1}", DbSchema, Scripter.quoteDbObjectName(user));
				executeFormatted(cmd, "ALTER DEFAULT PRIVILEGES IN SCHEMA {0} GRANT USAGE, SELECT ON SEQUENCES TO {1}", DbSchema, Scripter.quoteDbObjectName(user));
				executeFormatted(cmd, "ALTER DEFAULT PRIVILEGES IN SCHEMA {0} GRANT EXECUTE ON ROUTINES TO {1}", DbSchema, Scripter.quoteDbObjectName(user));
				// Takes away from every role the right to create objects in the schema.
				executeFormatted(cmd, "REVOKE CREATE ON SCHEMA {0} FROM PUBLIC", DbSchema, Scripter.quoteDbObjectName(user));
				// Membership in valrirex_app passes on that role's rights to the user.
				executeFormatted(cmd, "GRANT {0} TO {1}", "valrirex_app", Scripter.quoteDbObjectName(user));
			}
		}

		public bool IsIdentTrigger(Trigger trigger)
		{
			return this._scripter.Value.IsIdentTrigger(trigger);
		}
	}
}
