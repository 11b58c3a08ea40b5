using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;
using Npgsql;
using PatchTool.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace PatchTool.SqlServices.DbAccessor
{
    /// <summary>
    /// This service provides access to the database via a database provider.
    /// </summary>
    /// <inheritdoc cref="IDbAccessor"/>
    internal class DbAccessor : IDbAccessor
    {
        private const string TRUST_CERT_KEY = "TrustServerCertificate";
        /// <summary>
        /// Matches the spaced form of the keyword in any letter case, such as "Trust Server
        /// Certificate", so it can be rewritten to the single-word key.
        /// </summary>
        private static readonly Regex _trustCertRx = new(@"trust\s+server\s+certificate", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly DatabaseConfiguration _configuration;
        private readonly ILogger<DbAccessor> _logger;

        private const string MSSqlProvider = "PX.Data.PXSqlDatabaseProvider, PX.Data";
        private const string MySqlProvider = "PX.MySql.MySqlDatabaseProvider, PX.MySql";
        private const string PgSqlProvider = "PX.PgSql.PgSqlDatabaseProvider, PX.PgSql";

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="configuration">An instance of the database configuration settings passed to the tool.</param>
        /// <param name="logger">
        /// Represents a type used to perform logging.
        /// Aggregates most logging patterns to a single method.
        /// </param>
        /// <exception cref="ArgumentException">Requires database connection string to be passed to the tool.</exception>
        public DbAccessor(
            IOptions<DatabaseConfiguration> configuration,
            ILogger<DbAccessor> logger)
        {
            _configuration = configuration.Value;
            _logger = logger;

            // When database work is skipped, the connection string is neither required nor
            // checked, and the global timeout is left unchanged.
            if (_configuration.SkipDbWork)
                return;
            
            // Fails at construction, not on first use, so a missing connection string is reported
            // before any patch step runs.
            if (string.IsNullOrWhiteSpace(_configuration.DatabaseConnectionString))
                throw new ArgumentException("DatabaseConnectionString cannot be null or a space.", nameof(_configuration.DatabaseConnectionString));
            
            // Sets a process-wide Dapper default of 5400 seconds (90 minutes) for every command,
            // so long patch scripts are not cut off by the default timeout.
            SqlMapper.Settings.CommandTimeout = (int)TimeSpan.FromMinutes(90).TotalSeconds;
        }
        
        /// <summary>
        /// Executes the specified query with optional parameters within a transaction.
        /// </summary>
        /// <inheritdoc cref="IDbAccessor.Execute" />
        public int Execute(string query, object param = null)
        {
            _logger.LogInformation("Executing the following SQL query:\n{Query}", query);
            using IDbConnection connection = CreateDbConnection();
            connection.Open();
            using IDbTransaction transaction = connection.BeginTransaction();
            // The whole query runs in one transaction; if it throws, Commit is never reached and
            // disposing the transaction rolls back every statement.
            int result = connection.Execute(query, param, transaction: transaction);
            transaction.Commit();

            return result;
        }

        /// <summary>
        /// Executes a query with optional parameters, retrieving the identity of the inserted row within a transaction.
        /// </summary>
        /// <inheritdoc cref="IDbAccessor.ExecuteAndGetIdentity" />
        public int ExecuteAndGetIdentity(string query, object param = null)
        {
            _logger.LogInformation("Executing the following SQL query:\n{Query}", query);
            using IDbConnection connection = CreateDbConnection();
            connection.Open();
            using IDbTransaction transaction = connection.BeginTransaction();
            // The identity select is appended to the same batch and runs on the same connection
            // and transaction, since SCOPE_IDENTITY, LAST_INSERT_ID and LASTVAL all depend on the
            // session that did the insert.
            query = $"{query}; {GetIdentitySelectStatement()}";
            int result = connection.ExecuteScalar<int>(query, param, transaction: transaction);
            transaction.Commit();
            
            return result;
        }

        /// <summary>
        /// Executes the specified query with optional parameters.
        /// </summary>
        /// <inheritdoc cref="IDbAccessor.Query{T}" />
        public IEnumerable<T> Query<T>(string query, object param = null)
            where T : class
        {
            _logger.LogInformation("Executing the following SQL query:\n{Query}", query);
            using IDbConnection connection = CreateDbConnection();
            // Dapper's Query buffers rows by default, so the results stay readable after the
            // connection is disposed when this method returns.
            return connection.Query<T>(query, param);
        }
        
        /// <summary>
        /// Creates a db connection instance based on the db provider name.
        /// </summary>
        private IDbConnection CreateDbConnection() =>
            _configuration.DatabaseProvider switch
            {
                MSSqlProvider => new SqlConnection(_trustCertRx.Replace(_configuration.DatabaseConnectionString, TRUST_CERT_KEY)),
                MySqlProvider => new MySqlConnection(_configuration.DatabaseConnectionString),
                PgSqlProvider => new NpgsqlConnection(_configuration.DatabaseConnectionString),
                _ => throw new Exception($"The following database provider is not available: {_configuration.DatabaseProvider}.")
            };

        /// <summary>
        /// Gets a statement for selecting the identity of a return row based on the db provider name.
        /// </summary>
        /// <returns>Returns a select's statement.</returns>
        private string GetIdentitySelectStatement() =>
            _configuration.DatabaseProvider switch
            {
                MSSqlProvider => $"SELECT CAST(SCOPE_IDENTITY() AS INT);",
                MySqlProvider => "SELECT LAST_INSERT_ID();",
                PgSqlProvider => "SELECT LASTVAL();",
                _ => throw new Exception($"The following database provider is not available: {_configuration.DatabaseProvider}.")
            };
    }
}
