/*
 * Provides the PostgreSQL flavour of the installer's provider, wrapping a PointPgSql built from a
 * ConnectionDefinition or taken from an existing point. Capability checks, login checks and grants
 * are all delegated to that point, while ParseConnectionString and BuildConnectionString convert
 * between Npgsql connection strings and ConnectionDefinition. TryConnect lets the execution
 * observer decide whether a failed connection is retried or rethrown.
 */
#nullable enable
using System;
using Npgsql;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.PgSql;

namespace JALMEFEN.BulkInsert.Installer
{
	public class PgSqlInstallProvider : BaseInstallProvider
	{
		private PointPgSql? point;
		private string? dbName;

		/// <summary>
		/// Passes a null definition so the constructor skips building a connection, then takes the
		/// point and database name from the given point. Any point that is not a PointPgSql is
		/// rejected here, so later members can dereference point.
		/// </summary>
		public static PgSqlInstallProvider fromPoint(PointDbmsBase point, JALMEFEN.DbServices.Points.IExecutionObserver observer)
		{
			var inst = new PgSqlInstallProvider(null, observer) { point = point as PointPgSql, dbName = point.DbName };
			if (inst.point == null)
				throw new InvalidOperationException("Cannot create PgSqlInstallProvider from point of wrong type");
			return inst;
		}

		public PgSqlInstallProvider(ConnectionDefinition? conn, JALMEFEN.DbServices.Points.IExecutionObserver observer): base(conn, observer)
		{
			// Without a definition, point and dbName stay unset and must be filled in by the
			// caller, as fromPoint does.
			if (definition == null) return;

			string connString = BuildConnectionString(definition);
			this.point = new PointPgSql(connString);
			point.DefaultCommandTimeout = conn!.CommandTimeout ?? 0;
			this.dbName = conn.Database;
		}

		public override DbmsMaintenance Maintenance => new PgSqlMaintenance(point!, observer);

		public override PointDbmsBase Point => point!;

		public override string? DbName => dbName;

		public override bool LoginExists(string login)
		{
			return point!.GetLogins().Contains(login);
		}

		public override string GetServerName()
		{
			// Yields "host,port", joining the machine name with the port the point reports.
			return $"{GetMachineName()},{point!.getDbmsPort()}";

		}

		public override string? GetMachineName()
		{
			// Prefers the server named in the definition and falls back to the point's host name;
			// returns null when the provider was built without a definition.
			return definition != null ? (definition.Server ?? point!.getDbmsHostName()) : null;
		}

		public override string? GetUserName()
		{
			return definition?.UserID;
		}

		public override SqlServerAuthentication GetServerAuthMode()
		{
			return SqlServerAuthentication.Both;
		}

		public override void TryConnect()
		{
			try
			{

				// Listing database names forces a real round trip, so a bad host or credentials
				// surface here as NpgsqlException.
				point!.getDatabaseNames(false);
			}
			catch (NpgsqlException e)
			{

				if (observer == null) throw;

				bool loginFailed = false; 
				var action = observer.Problem(new JALMEFEN.DbServices.Scripting.ScriptExecutionException(e, loginFailed ? "Login failed" : "connection failed"));
				// Both Ignore and Retry re-enter TryConnect, so the observer is asked again on
				// each failure until it chooses another action, which rethrows.
				if (action == JALMEFEN.DbServices.Points.ActionOnException.Ignore || action == JALMEFEN.DbServices.Points.ActionOnException.Retry)
					TryConnect();
				else
					throw;
			}
		}
		public override bool CanUseServer()
		{
			// Servers older than 14.2 are refused, e.g. 14.1 compares lower and returns false.
			return point!.DbmsVersion >= new Version(14, 2);
		}

		public override bool CanUseDatabase()
		{
			return point!.hasRightsToRunApplication(dbName!);
		}

		public override bool CanCreateDatabase()
		{
			return point!.CanCreateDatabase();
		}

		public override bool CanCreateStoredProcedures()
		{
			return point!.CanCreateStoredProcedures();
		}

		public override bool CanSizeDatabase()
		{
			return false;
		}

		public override bool CanMaintDatabase()
		{
			return true; 
		}
		
		public override void GrantLogin(string login, string? user, bool integrated, string domain, string? password)
		{
			// The "postgres" login is matched case-insensitively and left untouched.
			if (login.Equals("postgres", StringComparison.OrdinalIgnoreCase))
				return;				// skip 

			bool exists = LoginExists(login);
			// The existing-login flag is passed on, and the login name is used as the user name
			// when none is given.
			point!.createUserWithRightsForApplication(user ?? login, password!, dbName!, exists);
		}

		public override ConnectionDefinition ParseConnectionString(string connString)
		{
			var csb = new NpgsqlConnectionStringBuilder(connString);
			// Empty values from the builder become null, so BuildConnectionString will leave them
			// out on the way back.
			return new ConnectionDefinition
			{
				Type = ProviderLocator.PgSQL.name,
				Server = csb.Host,
				Database = String.IsNullOrEmpty(csb.Database) ? null : csb.Database,
				UserID = String.IsNullOrEmpty(csb.Username) ? null : csb.Username,
				Password = String.IsNullOrEmpty(csb.Password) ? null : csb.Password,
				Port = csb.Port,
			};
		}

		public override string GetConnectionString(ConnectionDefinition def)
		{
			return BuildConnectionString(def);
		}

		private string BuildConnectionString(ConnectionDefinition def)
		{
			// Only values present in the definition are set, so anything missing keeps Npgsql's
			// default.
			var csb = new NpgsqlConnectionStringBuilder
			{
				Host = def.Server,
			};
			if (def.Database != null) csb.Database = def.Database;
			if (def.UserID != null) csb.Username = def.UserID;
			if (def.Password != null) csb.Password = def.Password;
			if (def.ConnectionTimeout.HasValue) csb.Timeout = def.ConnectionTimeout.Value;
			if (def.Port.HasValue) csb.Port = def.Port.Value;
			return csb.ToString();
		}
	}
}
