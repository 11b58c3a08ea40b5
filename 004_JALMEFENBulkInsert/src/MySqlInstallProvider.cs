/*
 * Implements the MySQL variant of the installer provider around a PointMySql. Connection details
 * travel as a ConnectionDefinition, parsed from and written back to a semicolon-separated
 * key=value string by hand, and the server field may carry a port after a comma. Capability and
 * rights questions are passed on to the point, while login checks match users by name and by a
 * host chosen from whether the definition is local. Either the constructor with a definition or
 * fromPoint must supply the point before other members are used.
 */
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MySql;
using JALMEFEN.DbServices.Scripting;
using Serilog;
using System;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace JALMEFEN.BulkInsert
{
    namespace Installer
    {
        public class MySqlInstallProvider : BaseInstallProvider
        {
            PointMySql point;
            string dbName;

            public override PointDbmsBase Point => point;
            public override string DbName => dbName;

            /// <summary>
            /// Wraps an existing point: the null definition makes the constructor skip point
            /// creation, and a point of another type ends in InvalidOperationException.
            /// </summary>
            public static MySqlInstallProvider fromPoint(PointDbmsBase point, IExecutionObserver observer)
            {
                var provider = new MySqlInstallProvider(null, observer);
                provider.point = point as PointMySql;
                provider.dbName = point.DbName;
                if (provider.point == null)
                {
                    throw new InvalidOperationException("Cannot create MySqlInstallProvider from point of wrong type");
                }
                return provider;
            }

            public MySqlInstallProvider(ConnectionDefinition conn, IExecutionObserver observer) : base(conn, observer)
            {
                if (definition == null)
                {
                    return;
                }
                var cs = getConnectionStringFromCd(definition);
                point = new PointMySql(cs);
                // A null CommandTimeout becomes 0 on the point.
                point.DefaultCommandTimeout = conn.CommandTimeout ?? 0;
                this.dbName = conn == null ? null : conn.Database;
            }

            public override DbmsMaintenance Maintenance => new MySqlMaintenance(point, observer);

            public override bool LoginExists(string login)
            {
                var users = point.getUsers();
                // A local definition looks for the user at host "localhost", and anything else,
                // including no definition, at "%"; the user name is compared without case, the
                // host exactly.
                String host = (this.definition?.isLocal() ?? false) ? "localhost" : "%";
                return users.Any(u =>
                                    u.Item1.Equals(login, StringComparison.OrdinalIgnoreCase) && u.Item2 == host
                );
            }

            public override string GetServerName()
            {
                // Built as machine name, comma and port, for example "db01,3306".
                return GetMachineName() + "," + getPortNumber();
            }

            public override string GetMachineName()
            {
                // The configured server wins; the point's own host name is used only when there is
                // no definition or it has no server.
                return this.definition?.Server ?? point.getDbmsHostName();
            }

            private string getPortNumber()
            {
                return point.getDbmsPort();
            }

            public override string GetUserName()
            {
                // Null when the provider was built from a point, since only the definition carries
                // the user ID.
                return this.definition?.UserID;
            }

            public override SqlServerAuthentication GetServerAuthMode()
            {
                return SqlServerAuthentication.SqlAuth;
            }

            public override void TryConnect()
            {
                while (true)
                {
                    try
                    {
                        // Checking for the Company table serves as the connection probe; a
                        // successful probe reaches the break and ends the loop.
                        point.SchemaReader.TableExists("Company");
                    }
                    catch (DbException ex)
                    {
                        if (observer == null)
                        {
                            throw;
                        }
                        // MySqlException numbers
                        // https://dev.mysql.com/doc/connector-net/en/connector-net-program-diagnostics.html
                        // 1042 - unable to connect to any of the specified MySQL hosts
                        // 1045 - login incorrect
                        // 1049 - unknown database
                        // 1205 - cannot access database - "use mysql"
                        var errCode = (int?)ex.GetType().GetProperty("Code")?.GetValue(ex, null) ?? -1;
                        // The MySQL error code is read by reflection from a Code property because
                        // DbException does not expose one, and it is -1 when the property is
                        // missing. Codes 1044 to 1046, 1049, and 2001 or above count as login
                        // errors, so 1045 reports "login incorrect" while 1042 and -1 report
                        // "connection failed".
                        bool isLoginError = (errCode == 1049 || (errCode >= 1044 && errCode <= 1046) || errCode >= 2001);
                        var resolution = observer.Problem(new ScriptExecutionException(ex, isLoginError 
                                                                                           ? "login incorrect" 
                                                                                           : "connection failed"));
                        // Retry and Redo both probe again; any other answer rethrows the original
                        // exception.
                        if (resolution == ActionOnException.Redo || resolution == ActionOnException.Retry)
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
                // Accepts versions above 5.6.3 except 8.0.0 up to but not including 8.0.3: 5.6.3
                // and 8.0.2 are rejected, while 5.7.0 and 8.0.3 are accepted.
                return point.DbmsVersion > new Version(5, 6, 3) 
                   && !(point.DbmsVersion >= new Version(8, 0, 0) 
                   && point.DbmsVersion < new Version(8, 0, 3));
            }

            public override bool CanUseDatabase()
            {
                // Unlike the SQL Server provider, a failed partition check is logged and returns
                // false instead of throwing.
                if (!point.CanCreatePartitions())
                {
                    Log.Error("The following permissions should be used to execute CREATE PARTITION SCHEME: \nALTER ANY DATASPACE permission.\nCONTROL or ALTER permission on the database.\nCONTROL SERVER or ALTER ANY DATABASE permission on the server of the database.");
                    return false;
                }
                return point.hasRightsToRunApplication(dbName);
            }

            public override bool CanCreateDatabase()
            {
                return point.canCreateDatabase();
            }

            public override bool CanCreateStoredProcedures()
            {
                return point.canCreateStoredProcedures();
            }

            public override bool CanSizeDatabase()
            {
                return false;
            }

            public override bool CanMaintDatabase()
            {
                return true;
            }

            public override void GrantLogin(string login, string user, bool integrated, string domain, string password)
            {
                // The root account is never altered, whatever the other arguments are.
                if (login.Equals("root", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                var loginExists = LoginExists(login);
                // A null user falls back to the login name, and the point is told whether the
                // login already exists and whether the connection is local.
                point.createUserWithRightsForApplication(user ?? login, password, dbName, loginExists, this.definition?.isLocal() ?? false);
            }

            public override ConnectionDefinition ParseConnectionString(string connString)
            {
                // IntegratedSecurity stays false for every MySQL definition, since no key below
                // changes it.
                var cd = new ConnectionDefinition { IntegratedSecurity = false, Type = ProviderLocator.MySQL.name };

                // Pairs are split on semicolons with empty entries dropped; a pair with no equals
                // sign, or with one at its start, throws ArgumentException.
                var pairs = connString.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var pair in pairs)
                {
                    var index = pair.IndexOf('=');
                    if (0 >= index)
                    {
                        throw new ArgumentException("Connection string has invalid format", "connectionString");
                    }
                    // Keys are lower-cased, so matching ignores case, and unrecognized keys are
                    // skipped.
                    var key = pair.Substring(0, index).Trim().ToLowerInvariant();
                    // Keys and values are trimmed, without quote handling, and a later duplicate key
                    // overwrites an earlier one.
                    var value = pair.Substring(index + 1).Trim();
                    switch (key)
                    {
                        case "uid":
                        case "user":
                        case "user id":
                            cd.UserID = value;
                            break;
                        case "pwd":
                        case "password":
                            cd.Password = value;
                            break;
                        case "host":
                        case "server":
                        case "data source":
                            cd.Server = value;
                            break;
                        case "database":
                            cd.Database = value;
                            break;
                        case "port":
                            int portNumber;
                            // A port that is not an integer is dropped, leaving Port unset.
                            if (int.TryParse(value, out portNumber))
                            {
                                cd.Port = portNumber;
                            }
                            break;
                    }
                }
                return cd;
            }

            public override String GetConnectionString(ConnectionDefinition connParam)
            {
                return getConnectionStringFromCd(connParam);
            }

            private static string getConnectionStringFromCd(ConnectionDefinition cd)
            {
                StringBuilder sb = new StringBuilder();

                // An empty server becomes localhost. A comma after the first character splits off
                // the port, which then takes precedence over cd.Port; for example "db01,3307"
                // gives Server=db01;Port=3307;.
                string server = String.IsNullOrEmpty(cd.Server) ? "localhost" : cd.Server;
                string cdPort = null;
                int idx = server.IndexOf(',');
                if (idx > 0)
                {
                    cdPort = server.Substring(idx + 1);
                    server = server.Substring(0, idx);
                }
                else
                {
                    // Without a comma, Port is written only when cd.Port is positive; a null port
                    // compares false and is left out.
                    cdPort = 0 < cd.Port ? cd.Port.ToString() : null;
                }

                sb.Append(@"Server=").Append(server).Append(";");
                if (cdPort != null)
                {
                    sb.Append(@"Port=").Append(cdPort).Append(";");
                }
                if (!String.IsNullOrEmpty(cd.Database))
                {
                    sb.Append(@"Database=").Append(cd.Database).Append(";");
                }
                if (!String.IsNullOrEmpty(cd.UserID))
                {
                    sb.Append(@"Uid=").Append(cd.UserID).Append(";");
                }
                if (!String.IsNullOrEmpty(cd.Password))
                {
                    sb.Append(@"Pwd=").Append(cd.Password).Append(";");
                }
                // Null or non-positive timeouts are left out, because the lifted comparison with
                // null is false.
                if (0 < cd.ConnectionTimeout)
                {
                    sb.Append(@"Connect Timeout=").Append(cd.ConnectionTimeout).Append(";");
                }
                if (0 < cd.CommandTimeout)
                {
                    sb.Append(@"Default Command Timeout=").Append(cd.CommandTimeout).Append(";");
                }
                // These two options end every generated string; a result might read
                // Server=localhost;Database=app;Uid=u;Use Affected Rows=false;Allow User
                // Variables=true;.
                sb.Append(@"Use Affected Rows=false;Allow User Variables=true;");

                return sb.ToString();
            }
        }
    }
}
