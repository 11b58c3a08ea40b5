using System;
using System.IO;
using MySqlConnector;
using Npgsql;

namespace Backend.Tests.Support
{
    /// <summary>
    /// Makes a fresh database for a test on the local PostgreSQL or MariaDB server that .ci/run
    /// starts (user backend), optionally with the stand-in site tables of stubs/schema.
    /// </summary>
    internal static class TestDatabases
    {
        public const string PgServer = "Host=127.0.0.1;Username=backend;Password=backend";
        public const string MySqlServer = "Server=127.0.0.1;User Id=backend;Password=backend";

        /// <summary>
        /// Walks up from the test binary folder until the folder holding Backend.sln is found, so
        /// paths to stubs work from any build output folder.
        /// </summary>
        public static string RepositoryRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "Backend.sln")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        /// <summary>
        /// Gives "bt_" plus the first 12 lowercase hex digits of a new GUID, 15 characters in all,
        /// so each test gets its own database and the name needs no quoting.
        /// </summary>
        public static string NewName() => "bt_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public static string CreatePg(bool siteTables)
        {
            var name = NewName();
            // CREATE DATABASE has to run on a connection to a database that already exists, here
            // postgres, since the new one cannot be opened yet.
            using (var server = new NpgsqlConnection(PgServer + ";Database=postgres"))
            {
                server.Open();
                // The name goes in unquoted, so PostgreSQL folds it to lowercase; it is lowercase
                // already, so the connection string below matches it.
                using var cmd = new NpgsqlCommand($"CREATE DATABASE {name}", server);
                cmd.ExecuteNonQuery();
            }
            var cs = $"{PgServer};Database={name}";
            if (siteTables)
            {
                using var db = new NpgsqlConnection(cs);
                db.Open();
                // The whole schema file is sent as one command text, statements and all.
                using var cmd = new NpgsqlCommand(File.ReadAllText(Path.Combine(RepositoryRoot, "stubs", "schema", "pgsql.sql")), db);
                cmd.ExecuteNonQuery();
            }
            return cs;
        }

        public static string CreateMySql(bool siteTables)
        {
            var name = NewName();
            // No Database key is given, so the connection is at server level, where CREATE
            // DATABASE can run.
            using (var server = new MySqlConnection(MySqlServer))
            {
                server.Open();
                using var cmd = new MySqlCommand($"CREATE DATABASE {name}", server);
                cmd.ExecuteNonQuery();
            }
            var cs = $"{MySqlServer};Database={name}";
            if (siteTables)
            {
                using var db = new MySqlConnection(cs);
                db.Open();
                using var cmd = new MySqlCommand(File.ReadAllText(Path.Combine(RepositoryRoot, "stubs", "schema", "mysql.sql")), db);
                cmd.ExecuteNonQuery();
            }
            return cs;
        }
    }
}
