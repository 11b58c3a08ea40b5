/*
 * Implements the SQL Server variant of the installer provider: it turns a ConnectionDefinition
 * into a SqlClient connection string, wraps it in a PointMsSqlServer, and answers the installer's
 * capability and permission questions by querying server properties, roles and permissions through
 * that point. Azure detection changes the answers for server name, authentication mode, database
 * creation, maintenance and sizing. GrantLogin creates a missing login or database user through
 * stored procedures run by a fresh MsSqlMaintenance, then grants the same three roles plus EXECUTE
 * that CanUseDatabase looks for. Either the public constructor or fromPoint must set the point
 * before other members are used.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

using Microsoft.Data.SqlClient;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.MsSql.Commands;
using JALMEFEN.DbServices.Scripting;
using Serilog;

namespace JALMEFEN.BulkInsert
{
    namespace Installer
    {
        public class MSSqlInstallProvider : BaseInstallProvider
        {
            public const char CommentChar = '-';
            public const string CommentSeparator = "--";

            /// <summary>
            /// Set either by the constructor from a connection definition or by fromPoint from an
            /// existing point; it stays null when the constructor receives no definition.
            /// </summary>
            PointMsSqlServer point;
            string dbName;

            public override PointDbmsBase Point => point;
            public override string DbName => dbName;

            /// <summary>
            /// Each read builds a new MsSqlMaintenance over the current point and observer, so
            /// nothing is cached between command batches.
            /// </summary>
            public override DbmsMaintenance Maintenance => new MsSqlMaintenance(point, observer);

            /// <summary>
            /// Reuses an existing point instead of opening a new one: the provider is built with no
            /// definition, which makes the constructor skip point creation, and the fields are
            /// filled in here. A point of another DBMS type leaves the cast null and ends in
            /// InvalidOperationException.
            /// </summary>
            public static MSSqlInstallProvider fromPoint(PointDbmsBase point, IExecutionObserver observer)
            {
                var provider = new MSSqlInstallProvider(null, observer);
                provider.point = point as PointMsSqlServer;
                provider.dbName = point.DbName;
                if (provider.point == null)
                {
                    throw new InvalidOperationException("Cannot create MSSqlInstallProvider from point of wrong type");
                }
                return provider;
            }

            /// <summary>
            /// With a definition, the connection string comes from GetConnectionString, and a null
            /// CommandTimeout becomes 0 on the point.
            /// </summary>
            public MSSqlInstallProvider(ConnectionDefinition conn, IExecutionObserver observer) : base(conn, observer)
            {
                if (definition == null)
                {
                    return;
                }
                var cs = GetConnectionString(definition);
                point = new PointMsSqlServer(cs, false, false);
                point.DefaultCommandTimeout = conn.CommandTimeout ?? 0;
                this.dbName = conn == null ? null : conn.Database;
            }

            /// <summary>
            /// Every Azure, version and authentication check below reads server properties through
            /// this virtual lookup.
            /// </summary>
            protected virtual string GetServerProperty(string property)
            {
                return point.getServerProperty(property, true);
            }

            public override bool LoginExists(string login)
            {
                return point.getLogins().Contains(login);
            }

            protected virtual bool IsAzureServer()
            {
                // Both properties must match: Edition is compared without case against "SQL
                // Azure", and EngineEdition must equal "5" exactly.
                return (string.Equals(GetServerProperty("Edition"), "SQL Azure", StringComparison.OrdinalIgnoreCase) && string.Equals(GetServerProperty("EngineEdition"), "5"));
            }

            // PortNumber will return non-negative number when the service instance runs on non-default TCP port.
            // In this case the package needs to parse the port number from the connection string and pass it to PointMsSqlServer.GetServerName()
            protected Int32? PortNumber()
            {
                if (this.definition == null)
                {
                    return null;
                }
                // The port is whatever follows the first comma in the configured server; for
                // example "host,1444" gives 1444, while "host" or "host,abc" gives null.
                int portIndex = this.definition.Server.IndexOf(",");
                if ((portIndex >= 0) && (portIndex < definition.Server.Length))
                {
                    int port;
                    if (Int32.TryParse(this.definition.Server.Substring(portIndex + 1), out port))
                    {
                        return port;
                    }
                }
                return null;
            }
            protected Int32 GetServerVersion()
            {
                // Takes the first two characters of ProductVersion and strips a dot or comma, so
                // "15.0.2000.5" gives 15 and "9.00.5000" gives "9." and then 9.
                return Int32.Parse(GetServerProperty("ProductVersion").Substring(0, 2).Replace(".", "").Replace(",", ""));
            }
            public override string GetServerName()
            {
                // On Azure the configured server text is returned unchanged, and the ServerName
                // property is only a fallback when there is no definition.
                if (this.IsAzureServer())
                {
                    return this.definition?.Server ?? GetServerProperty("ServerName");
                }
                Int32? port = this.PortNumber();
                String serverName = GetServerProperty("ServerName");
                if (port != null)
                {
                    // ServerName plus the configured port; for example "HOST\INST" with port 1444
                    // gives "HOST\INST,1444".
                    return serverName + "," + port;
                }
                else
                {
                    return serverName;
                }
            }

            public override string GetMachineName()
            {
                return GetServerProperty("ServerName");
            }

            public override string GetUserName()
            {
                return point.getUserName();
            }

            public override SqlServerAuthentication GetServerAuthMode()
            {
                // Azure always reports SQL authentication; elsewhere IsIntegratedSecurityOnly
                // equal to "1" means Windows-only, and any other value means both modes.
                if (IsAzureServer())
                {
                    return SqlServerAuthentication.SqlAuth;
                }
                else
                {
                    if (GetServerProperty("IsIntegratedSecurityOnly") == "1")
                    {
                        return SqlServerAuthentication.WinAuth;
                    }
                    else
                    {
                        return SqlServerAuthentication.Both;
                    }
                }
            }

            public override void TryConnect()
            {
                // Listing the database names serves as the connection probe; the loop repeats only
                // when the observer answers Retry or Redo, and a successful probe reaches the
                // break.
                while (true)
                {
                    try
                    {
                        point.getDatabaseNames(false);
                    }
                    catch (SqlException ex)
                    {
                        if (observer == null)
                        {
                            // Without an observer the first SqlException goes straight to the
                            // caller.
                            throw;
                        }

                        // login errors, example:
                        // 'root' has no connect access
                        // User <login> failed. 
                        // different connection errors ex: System.Net.Sockets.SocketException

                        bool isLoginError = (ex.Number == 18452 || ex.Number == 18456 || ex.Number == 4060);
                        // The three error numbers above are reported to the observer as a login
                        // failure, and any other SqlException as a connection failure; the
                        // observer's answer decides between another attempt and rethrowing.
                        ActionOnException resolution = observer.Problem(new ScriptExecutionException(ex, isLoginError
                                                                                                     ? "Login failed"
                                                                                                     : "connection failed"));

                        if (resolution == ActionOnException.Retry || resolution == ActionOnException.Redo)
                        {
                            continue;
                        }
                        throw;
                    }
                    break;
                }
            }

            public override bool CanUseServer()
            {
                // Uses the major number from GetServerVersion, so a server reporting 9 or higher
                // is accepted.
                return GetServerVersion() >= 9;
            }

            public override bool CanCreateDatabase()
            {
                // Azure is accepted without further checks; elsewhere the sysadmin role, the
                // dbcreator role or a server-wide CREATE DATABASE permission is enough.
                if (!IsAzureServer() && !IsInServerRole("sysadmin") && !IsInServerRole("dbcreator") && !HasPermissonByName("CREATE DATABASE", serverwidePermission: true))
                {
                    return false;
                }
                return true;
            }
            public override bool CanUseDatabase()
            {
                // The partition check runs before every other test, including the Azure and
                // sysadmin shortcuts, so a point that cannot create partitions throws here in
                // every case.
                if (!point.CanCreatePartitions())
                {
                    throw new Exception("The following permissions should be used to execute CREATE PARTITION SCHEME: \nALTER ANY DATASPACE permission.\nCONTROL or ALTER permission on the database.\nCONTROL SERVER or ALTER ANY DATABASE permission on the server of the database."); //We should throw the exception here because this will allow us to collect detailed information about insufficient permissions on the final page of installation and to output them into customization log.
                }
                if (IsAzureServer())
                {
                    return true;
                }
                if (IsInServerRole("sysadmin"))
                {
                    return true;
                }
                var userName = GetUserName();
                if (IsInDatabaseRole("db_owner"))
                {
                    return true;
                }
                // Without db_owner, the user needs the full set that GrantRightsToUser hands out:
                // the reader, writer and ddladmin roles plus EXECUTE.
                if (IsInDatabaseRole("db_datawriter") && IsInDatabaseRole("db_datareader") && IsInDatabaseRole("db_ddladmin") && HasPermissonByName("EXECUTE"))
                {
                    return true;
                }
                return false;
            }

            public override bool CanMaintDatabase()
            {
                // Maintenance and sizing exclude each other: maintenance is allowed only off
                // Azure, and sizing only on Azure.
                return !IsAzureServer();
            }

            public override bool CanSizeDatabase()
            {
                return IsAzureServer();
            }

            public override void GrantLogin(string login, string user, bool integrated, string domain, string password)
            {
                Log.Debug("GrantLogin");
                // With SQL authentication the sa login is left untouched, and no rights are
                // granted to it.
                if (!integrated && String.Equals(login, "sa", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                Log.Debug("integrated: {integrated}", integrated);
                var createLogin = !LoginExists(login);
                var createUser = !point.getUsers().Contains(user);
                Log.Debug("createLogin: {createLogin}", createLogin);
                Log.Debug("createUser: {createUser}", createUser);
                // A login or user that already exists is not recreated, but the rights lookup
                // below runs in both cases.
                if (createLogin || createUser)
                {
                    if (integrated)
                    {
                        UserCreateWinAuth(login, user, domain, createUser, createLogin);
                    }
                    else
                    {
                        // For SQL authentication the login name is passed in both the login and
                        // the user positions of UserCreateServerAuth.
                        UserCreateServerAuth(login, login, password, createUser, createLogin);
                    }
                }
                // The point decides which database user, if any, still lacks rights for this
                // login; a null result skips the grant.
                var userName = point.getUserThatNeedsRightsForLogin(login);
                Log.Debug("usename: {usename}", userName);
                if (userName != null)
                {
                    GrantRightsToUser(userName);
                }
            }

            protected virtual void UserCreateWinAuth(string login, string user, string domain, bool createUser, bool createLogin)
            {
                Log.Debug("UserCreateWinAuth");
                var cru = new List<CommandBase>();
                if (createLogin)
                {
                    // The login is added before the database user because sp_grantdbaccess maps
                    // the user onto an existing login.
                    cru.Add(new CmdExecuteStoredProc("sp_grantlogin", login));
                }
                if (createUser)
                {
                    cru.Add(new CmdExecuteStoredProc("sp_grantdbaccess", login, user));
                }
                Log.Debug("Security command list: {cru}", cru.Select(x => x.ToStringDetailed));
                try
                {
                    Maintenance.execute(cru);
                }
                catch (SqlException ex)
                {
                    Log.Debug("SqlException: {ex}", ex);
                    // https://docs.microsoft.com/en-us/sql/relational-databases/errors-events/mssqlserver-15063-database-engine-error
                    // https://docs.microsoft.com/en-us/sql/relational-databases/errors-events/mssqlserver-15023-database-engine-error
                    if (ex.Number == 15063 || ex.Number == 15023)
                    {
                        Log.Debug("User already exists");
                        return;
                    }
                    // if it is not a "logins already exist" problem,
                    // retry with the domain-qualified user name
                    cru.Clear();
                    // The retry batch uses the domain-qualified name for the login and sp_adduser
                    // in place of sp_grantdbaccess; for example domain "DOM" and user "app" give
                    // "DOM\app". An exception from this second batch is not caught.
                    if (createLogin)
                    {
                        cru.Add(new CmdExecuteStoredProc("sp_grantlogin", domain + @"\" + user));
                    }
                    if (createUser)
                    {
                        cru.Add(new CmdExecuteStoredProc("sp_adduser", domain + @"\" + user, user));
                    }
                    Log.Debug("Security command list: {cru}", cru.Select(x => x.ToStringDetailed));
                    Maintenance.execute(cru);
                }
            }

            protected virtual void UserCreateServerAuth(string login, string user, string password, bool createUser, bool createLogin)
            {
                Log.Debug("UserCreateServerAuth");
                var cru = new List<CommandBase>();
                if (createLogin)
                {
                    // Login, then user, then the ALTER USER that sets the user's default schema to
                    // dbo, in that order within one batch.
                    cru.Add(new CmdExecuteStoredProc("sp_addlogin", login, password));
                }
                if (createUser)
                {
                    cru.Add(new CmdExecuteStoredProc("sp_adduser", login, user));
                    cru.Add(new CmdMssqlAlterUser(user)
                    {
                        newDefaultSchema = "dbo"
                    });
                }
                Log.Debug("Security command list: {cru}", cru.Select(x => x.ToStringDetailed));
                try
                {
                    Maintenance.execute(cru);
                }
                catch (SqlException ex)
                {
                    // https://docs.microsoft.com/en-us/sql/relational-databases/errors-events/mssqlserver-15063-database-engine-error
                    // https://docs.microsoft.com/en-us/sql/relational-databases/errors-events/mssqlserver-15023-database-engine-error
                    if (ex.Number == 15063 || ex.Number == 15023)
                    {
                        Log.Debug("User already exists");
                        return;
                    }
                    // Only the two already-exists numbers are absorbed; any other SqlException
                    // reaches the caller.
                    throw;
                }
            }

            protected virtual void GrantRightsToUser(string user)
            {
                Log.Debug("GrantRightsToUser");
                // Escaping differs by context: quotes are doubled for the string literals passed
                // to sp_addrolemember, and closing brackets are doubled for the bracketed
                // identifier in GRANT; for example ab'c becomes 'ab''c' and a]b becomes [a]]b].
                var quotedUser = user.Replace("'", "''");
                var bracketedUser = user.Replace("]", "]]");
                var cru = new List<string>
                {
                    @"EXEC sp_addrolemember 'db_datareader', '" + quotedUser + @"'",
                    @"EXEC sp_addrolemember 'db_datawriter', '" + quotedUser + @"'",
                    @"EXEC sp_addrolemember 'db_ddladmin', '" + quotedUser + @"'",
                    @"GRANT EXECUTE TO [" + bracketedUser + @"]"
                };
                Log.Debug("Security command list: {cru}", cru);
                // These four statements grant what CanUseDatabase checks for a user outside
                // db_owner.
                Maintenance.execute(cru);
            }

            protected virtual bool IsInServerRole(string role)
            {
                return point.isInServerRole(role);
            }

            protected virtual bool IsInDatabaseRole(string role)
            {
                return point.isInDatabaseRole(role);
            }

            protected virtual bool HasPermissonByName(string perm, bool serverwidePermission = false)
            {
                return point.hasPermission(perm, serverwidePermission);
            }

            public override ConnectionDefinition ParseConnectionString(string connString)
            {
                const string E_FALSE = "false";

                // When the string has no Encrypt key, Encrypt=false is added before
                // SqlConnectionStringBuilder reads it, so the parsed definition reports false
                // rather than the builder's own default.
                var dcsb = new DbConnectionStringBuilder { ConnectionString = connString };
                if (!dcsb.ContainsKey("Encrypt"))
                {
                    dcsb["Encrypt"] = E_FALSE;
                    connString = dcsb.ConnectionString;
                }

                var builder = new SqlConnectionStringBuilder(connString);

                // Empty database, user ID and password values become null, which
                // GetConnectionString treats as absent.
                return new ConnectionDefinition
                {
                    Type = ProviderLocator.MsSQL.name,
                    Server = builder.DataSource,
                    Database = String.IsNullOrEmpty(builder.InitialCatalog) ? null : builder.InitialCatalog,
                    UserID = String.IsNullOrEmpty(builder.UserID) ? null : builder.UserID,
                    Password = String.IsNullOrEmpty(builder.Password) ? null : builder.Password,
                    IntegratedSecurity = builder.IntegratedSecurity,
                    Encrypt = (bool)builder.Encrypt,
                    TrustServerCertificate = builder.TrustServerCertificate
                };
            }

            public override string GetConnectionString(ConnectionDefinition def)
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder() { DataSource = def.Server };
                // An unset IntegratedSecurity falls back to true when no user ID is given, and to
                // false otherwise.
                builder.IntegratedSecurity = def.IntegratedSecurity ?? string.IsNullOrEmpty(def.UserID);

                if (def.Database != null)
                    builder.InitialCatalog = def.Database;
                if (def.UserID != null)
                    builder.UserID = def.UserID;
                if (def.Password != null)
                    builder.Password = def.Password;
                if (def.ConnectionTimeout.HasValue)
                    builder.ConnectTimeout = def.ConnectionTimeout.Value;
                if (def.Port.HasValue)
                    builder.DataSource += "," + def.Port.Value.ToString();

                if (def.Encrypt != null)
                    builder.Encrypt = (SqlConnectionEncryptOption)def.Encrypt.Value;
                else
                    builder.Encrypt = false;

                if (def.TrustServerCertificate != null)
                    builder.TrustServerCertificate = (bool)def.TrustServerCertificate;

                return builder.ToString();
            }

            public override bool CanCreateStoredProcedures()
            {
                return true;
            }
        }
    }
}
