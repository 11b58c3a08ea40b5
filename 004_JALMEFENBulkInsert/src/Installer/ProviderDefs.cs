/*
 * Holds connection settings and the request details for database locking. ConnectionDefinition
 * keeps optional server, credential, timeout and encryption values, where null means not given. It
 * can be copied for another database name. DatabaseLockRequest records a database, a purpose and a
 * shrink flag. DatabaseLockHandler extends that request with update id, recovery mode, existence
 * and old version state.
 */
using System.Data.SqlTypes;

namespace JALMEFEN.BulkInsert.Installer
{
    public class ConnectionDefinition
    {
        public string Type { get; set; }

        public string Server { get; set; }
        public string Database { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public int? Port { get; set; }

        public bool? IntegratedSecurity { get; set; }

        public int? CommandTimeout { get; set; }
        public  int? ConnectionTimeout { get; set; }

        public bool? Encrypt { get; set; }
        public bool? TrustServerCertificate { get; set; }

        public ConnectionDefinition() {
        	Port = null;
        }

        /// <summary>
        /// Copies another definition but points at the given database and trims spaces around the
        /// server name.
        /// </summary>
        public ConnectionDefinition(ConnectionDefinition definition, string database)
        {
        	Server = definition.Server.Trim();
            Database = database;
            UserID = definition.UserID;
            Password = definition.Password;
            IntegratedSecurity = definition.IntegratedSecurity;
            CommandTimeout = definition.CommandTimeout;
            ConnectionTimeout = definition.ConnectionTimeout;
            Port = definition.Port;
            Encrypt = definition.Encrypt;
            TrustServerCertificate = definition.TrustServerCertificate;
        }

        internal bool isLocal()
        {
            // Matches "localhost" alone or followed by a comma, as in "localhost,1433";
            // "localhost2" fails. StartsWith guarantees at least 9 characters, so Server[9] is
            // only read when a tenth exists.
            return Server.StartsWith("localhost", System.StringComparison.OrdinalIgnoreCase) && (Server.Length == 9 || Server[9] == ',');
        }
    }

    public class DatabaseLockHandler : DatabaseLockRequest
    {
        public int UpdateId;
        public string RecoveryMode { get; set; }

        public bool Exists { get; set; }
        public JALMEFEN.DbServices.Model.DataVersion oldVersion;
        public bool OperationComplete { get; set; }

        /// <summary>
        /// Takes database, purpose and shrink flag from the request, and starts with
        /// OperationComplete set to true.
        /// </summary>
        public DatabaseLockHandler(DatabaseLockRequest request) : base(request.Database, request.Purpuse, request.Shrink)
        {
            OperationComplete = true;
        }
    }

    public class DatabaseLockRequest
    {

        public string Database { get; private set; }
        public string Purpuse { get; private set; }
        public bool Shrink { get; private set; }


        /// <summary>
        /// Leaves the purpose unset, which the other constructor turns into an empty string.
        /// </summary>
        public DatabaseLockRequest(string database,  bool shrink) : this(database, null, shrink)
        {
        }

        public DatabaseLockRequest(string database, string purpuse, bool shrink)
        {
            Database = database;
            Shrink = shrink;
            // A null purpose becomes an empty string, so Purpuse is never null.
            Purpuse = purpuse ?? string.Empty;
        }
    }
}
