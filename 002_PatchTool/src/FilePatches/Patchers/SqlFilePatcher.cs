using Dapper;
using Microsoft.Extensions.Logging;
using PatchTool.FilePatches.Base;
using PatchTool.SqlServices;
using PatchTool.SqlServices.DbAccessor;
using JALMEFEN.BulkInsert.Installer;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.PgSql.Commands;
using JALMEFEN.DbServices.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace PatchTool.FilePatches.Patchers
{
    /// <summary>
    /// Runs patch.sql and rollback.sql against the database and tracks whether the patch is
    /// currently applied.
    /// </summary>
    internal class SqlFilePatcher : IFilePatcher
    {
        private readonly IDbAccessor _dbAccessor;
        private readonly PointDbmsBase _point;
        private readonly ILogger<SqlFilePatcher> _logger;
        private readonly BatchExecutionPipeline _defaultPipeline;
        private readonly ExecutionContext _executionContext;
        private readonly VmSqlExecutor _vmSqlExecutor;

        // Statement prefixes that change the database schema. A schema-changing batch must be executed and
        // committed before any subsequent batch is translated by the SQL scripter, otherwise the translation would
        // run against a stale cached schema and miss objects created by the batch (e.g. DROP INDEX missing a new
        // index). Schema refreshes are triggered by these statements only so that schema-neutral patches
        // (such as plain data updates) keep the batched execution with no extra round trips.
        private static readonly Regex _schemaChangingStatement = new(
            @"\b(?:CREATE|ALTER|DROP)\s+(?:TABLE|VIEW)\b|" +
            @"\b(?:CREATE|DROP)\s+(?:UNIQUE\s+)?(?:CLUSTERED\s+|NONCLUSTERED\s+)?INDEX\b|" +
            @"\bsp_rename\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public bool SqlPatched { get; set; }
        public static string PatchSqlFileName => "patch.sql";
        public static string RollbackSqlFileName => "rollback.sql";

        public SqlFilePatcher(
            IDbAccessor dbAccessor,
            PointDbmsBase point,
            ILogger<SqlFilePatcher> logger)
        {
            _dbAccessor = dbAccessor;
            _point = point;
            // Ten minutes, given in seconds, because patch scripts can run long statements.
            _point.DefaultCommandTimeout = (int)TimeSpan.FromMinutes(10).TotalSeconds;

            _logger = logger;
            // MySQL needs a different execution pipeline. Every other platform uses the default
            // one.
            _defaultPipeline = _point.Platform.HasFlag(DbmsPlatform.MySql) ? BatchExecutionPipeline.SqlServerWideVariablesWithStaticCorrections : BatchExecutionPipeline.Default;

            _executionContext = new ExecutionContext(new LoggingExecutionObserver(logger))
            {
                TimeoutMultiplier = 180
            };
            _vmSqlExecutor = new VmSqlExecutor(_point);
        }

        private void ExecuteSql(string sqlFilePath)
        {
            var batches = PointMsSqlServer.GenericScripter.ScriptIntoBatches(
                File.ReadAllText(sqlFilePath),
                Path.GetFileNameWithoutExtension(sqlFilePath));

            _logger.LogInformation(
                "Parsed {BatchCount} SQL batches from {SqlFile}.",
                batches.Count,
                sqlFilePath);

            // This loop only logs. Each SQL preview is capped at 200 characters.
            for (var i = 0; i < batches.Count; i++)
            {
                ScriptBatch batch = batches[i];

                string attrs = batch.RawAttributesComments;
                string sqlPreview = batch.SqlScript?.Length > 200
                    ? batch.SqlScript.Substring(0, 200) + "..."
                    : batch.SqlScript;

                _logger.LogDebug(
                    "Batch #{Index} at {Source}: Attributes=[{Attributes}], SQL=[{SqlPreview}]",
                    i,
                    batch.Source,
                    attrs,
                    sqlPreview);
            }

            _vmSqlExecutor.UpdateID = 2;

            // On PostgreSQL the schema owner is reset before the batches run, and only when the
            // database reports that its settings need correcting.
            if (_point.Platform.HasFlag(DbmsPlatform.PgSql) && _point.IsDatabaseNeedsSetsCorrectSettings())
            {
                _point.executeSingleCommand(
                    new CmdAlterSchemaOwner
                    {
                        dbName = _point.DbName,
                        schemaName = _point.DbSchema
                    },
                    _executionContext,
                    false);
            }

            ExecuteWithSchemaRefresh(batches);

            // reset the cached schema to avoid initializing the DbmsSchemaBuilder instance with cached data
            _point.SchemaReader.ClearCache();
        }

        // Detects batches that modify the database schema. The SQL scripter translates a whole file in one go using
        // the schema cached at the start of execution, so a schema-changing batch would make every later
        // translation stale. A schema-neutral batch keeps the cache valid and does not need a refresh.
        private static bool IsSchemaChangingBatch(ScriptBatch batch)
            => !string.IsNullOrEmpty(batch.SqlScript) && _schemaChangingStatement.IsMatch(batch.SqlScript);

        // Executes the batches and refreshes the cached schema right after each schema-changing batch, so the next
        // batch is translated against the up-to-date schema. Batches without schema changes are grouped and
        // executed together in a single call, so data-only patches keep the batched execution and its single round
        // trip. Data updates often run in the middle of a release and add considerable time on large patches, so
        // grouping them avoids a round trip per batch.
        private void ExecuteWithSchemaRefresh(List<ScriptBatch> batches)
        {
            // Batches are grouped up to and including each schema-changing batch. With A, B,
            // CREATE TABLE, C, the first call runs three batches, then the cache is cleared, then
            // C runs alone.
            var pending = new List<ScriptBatch>();
            foreach (ScriptBatch currentBatch in batches)
            {
                pending.Add(currentBatch);
                if (IsSchemaChangingBatch(currentBatch))
                {
                    _logger.LogDebug(
                        "Executing a schema-changing segment of {BatchCount} batch(es) and refreshing the schema cache before the next batch.", pending.Count);
                    _vmSqlExecutor.execute(pending, _executionContext, _defaultPipeline);
                    _point.SchemaReader.ClearCache();
                    pending = new();
                }
            }

            // Executes the trailing schema-neutral batches. If the file ends with a schema change,
            // nothing remains to run here.
            if (pending.Any())
            {
                _vmSqlExecutor.execute(pending, _executionContext, _defaultPipeline);
            }
        }

        public void PatchFile(string sourceFilePath, string commonAncestorFilePath, string patchFilePath)
        {
            _logger.LogInformation("Patching the database.");

            if (!File.Exists(patchFilePath))
            {
                _logger.LogError("The following file does not exist: {patchFilePath}", patchFilePath);
                throw new FileNotFoundException("The following file does not exist: " + patchFilePath);
            }

            // The name comparison is case-sensitive and ordinal, so Patch.sql is rejected.
            if (!Path.GetFileName(patchFilePath).Equals(PatchSqlFileName))
            {
                _logger.LogError("Invalid name of the SQL patch file at the following location: {patchFilePath}", patchFilePath);
                throw new Exception("Invalid name of the SQL patch file at the following location: " + patchFilePath);
            }

            try
            {
                ExecuteSql(patchFilePath);

                if (!SqlPatched)
                {
                    SqlPatched = true;
                }
            }
            catch (Exception e)
            {
                LogScriptExecutionError(e, patchFilePath);
                throw;
            }

            _logger.LogInformation("Database patching completed.");
        }

        public void Rollback(string patchFilePath, string rollbackFilePath)
        {
            _logger.LogInformation("Rolling back the database.");

            if (!File.Exists(rollbackFilePath))
            {
                // A missing rollback file is not an error. The database is left as it is and
                // SqlPatched is unchanged.
                _logger.LogInformation("Skipping the database rollback because the rollback file does not exist.");
                return;
            }

            if (!File.Exists(patchFilePath))
            {
                _logger.LogError("The following file does not exist:\nPatch: {patchFilePath}", patchFilePath);
                throw new FileNotFoundException("The following file does not exist:\nPatch: " + patchFilePath);
            }

            if (!Path.GetFileName(patchFilePath).Equals(PatchSqlFileName))
            {
                _logger.LogError("Invalid name of the SQL patch file at the following location: {patchFilePath}", patchFilePath);
                throw new Exception("Invalid name of the SQL patch file at the following location: " + patchFilePath);
            }

            if (!Path.GetFileName(rollbackFilePath).Equals(RollbackSqlFileName))
            {
                _logger.LogError("Invalid name of the SQL rollback file in the following path: {rollbackFilePath}.", rollbackFilePath);
                throw new Exception("Invalid name of the SQL rollback file in the following path: " + rollbackFilePath + ".");
            }

            try
            {
                ExecuteSql(rollbackFilePath);

                if (SqlPatched)
                {
                    SqlPatched = false;
                }
            }
            catch (Exception e)
            {
                // A failed rollback leaves the database counted as patched.
                SqlPatched = true;
                LogScriptExecutionError(e, rollbackFilePath);
                throw;
            }

            // The patch file is re-split so its batch hashes can be removed from UPScripts, which
            // lets the same patch be applied again later. This runs only after the rollback SQL
            // has succeeded.
            var hashCodes = _point.Scripter.ScriptIntoBatches(File.ReadAllText(patchFilePath), Path.GetFileNameWithoutExtension(patchFilePath))
                .Select(p => p.Hash);

            foreach (var hashCode in hashCodes)
            {
                try
                {
                    // Batches without a hash have no UPScripts row to remove.
                    if (string.IsNullOrEmpty(hashCode))
                    {
                        continue;
                    }

                    var sql = "DELETE FROM UPScripts WHERE ScriptHash = @ScriptHash";
                    var param = new { ScriptHash = hashCode };

                    _logger.LogInformation("Deleting the following hash code from UPScripts: {Hash}.", hashCode);

                    _dbAccessor.Execute(sql, param);
                }
                catch (Exception e)
                {
                    SqlPatched = true;

                    _logger.LogError(e, e.Message);
                    throw;
                }
            }

            _logger.LogInformation("Database rollback completed.");
        }

        private void LogScriptExecutionError(Exception ex, string sqlFilePath)
        {
            if (ex is ScriptExecutionException scriptEx)
            {
                _logger.LogError(
                    ex,
                    "SQL batch execution failed in file '{SqlFile}' at {ScriptPosition}. Failing query: {RelatedQuery}",
                    sqlFilePath,
                    scriptEx.ScriptAt,
                    scriptEx.RelatedQuery);
            }
            else
            {
                _logger.LogError(
                    ex,
                    "SQL execution failed in file '{SqlFile}': {Message}",
                    sqlFilePath,
                    ex.Message);
            }
        }
    }
}
