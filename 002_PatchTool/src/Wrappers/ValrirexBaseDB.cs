/*
 * Gives database-backed patch operations a shared way to work out version strings and record each
 * finished run. GenerateVersionInfo and GenerateOemVersionInfo build from/to version pairs. When
 * the current metadata has no OEM version, GenerateOemVersionInfo reads the Version table through
 * GetOemCurrentVersion instead. UpdatePatchHistory then writes one UPHistory row for the run and
 * links up to two UPHistoryComponents rows to it through the identity returned for that row. Every
 * query goes through the single IDbAccessor held in _dbAccessor.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Patch.Common;
using PatchTool.Configuration;
using PatchTool.Services.Interfaces;
using PatchTool.SqlServices.DbAccessor;

namespace PatchTool.Wrappers
{
    /// <summary>
    /// Base class for operations that involve database access
    /// </summary>
    /// <typeparam name="T">The type of command-line options</typeparam>
    internal abstract class ValrirexBaseDB<T> : ValrirexBase<T>
        where T : class
    {
        /// <summary>
        /// Used by every database call in this class and open to subclasses; it holds exactly what
        /// the constructor received.
        /// </summary>
        protected readonly IDbAccessor _dbAccessor;

        /// <summary>
        /// Initialize a new instance
        /// </summary>
        /// <param name="patchService">The patch management service</param>
        /// <param name="configuration">The application configuration</param>
        /// <param name="logger">The logger</param>
        /// <param name="dbAccessor">The database accessor</param>
        public ValrirexBaseDB(IPatchService patchService, IOptions<ApplicationConfiguration> configuration, ILogger<ValrirexBase<T>> logger, IDbAccessor dbAccessor)
            : base(patchService, configuration, logger)
        {
            _dbAccessor = dbAccessor;
        }

        /// <summary>
        /// Records a finished run. The finish time is DateTime.UtcNow at the moment of the call, so
        /// the method belongs right after the work ends, and startPatching must be in UTC for the
        /// logged duration to be right. The UPHistory insert runs first because both component
        /// inserts need its id.
        /// </summary>
        protected void UpdatePatchHistory(string fromVersion, string toVersion, DateTime startPatching, string operation, string oemComponentName = null, string oemFromVersion = null, string oemToVersion = null, bool oemPatchingExistingPatchAlreadyApplied = false)
        {
            var insertUpHistoryQuery = "INSERT INTO UPHistory (Host, Started, Finished) VALUES (@Host, @Started, @Finished)";

            var operationInfo = new
            {
                Host = Environment.MachineName,
                Started = startPatching,
                Finished = DateTime.UtcNow
            };
            // For example, a start of 10:00:00 and a finish of 10:02:30 logs 150 seconds.
            _logger.LogInformation("Applying the \"{oper}\" took {time} seconds.", operation, (operationInfo.Finished - operationInfo.Started).TotalSeconds);

            _logger.LogInformation("Inserting the new record in UPHistory.");
            // The value returned here becomes UpdateID on each UPHistoryComponents row, which ties
            // those rows to this run.
            var updateId = _dbAccessor.ExecuteAndGetIdentity(insertUpHistoryQuery, operationInfo);

            _logger.LogDebug("An entry has been created in UPHistory with id: {updateID}", updateId);

            var insertUpHistoryComponentsQuery = "INSERT INTO UPHistoryComponents (UpdateID, ComponentName, ComponentType, FromVersion, ToVersion) VALUES (@UpdateID, @ComponentName, @ComponentType, @FromVersion, @ToVersion)";
            // The main component row is typed "P" and named after the operation. It is skipped
            // when the flag marks an OEM re-run over a patch already applied, which leaves only
            // the OEM row, or no component row when no OEM name is given.
            if (!oemPatchingExistingPatchAlreadyApplied)
            {
                var serviceOperationInfo = new
                {
                    UpdateID = updateId,
                    ComponentName = operation,
                    ComponentType = "P",
                    FromVersion = fromVersion,
                    ToVersion = toVersion
                };
                _logger.LogInformation("Inserting the new record in UPHistoryComponents.");
                _dbAccessor.Execute(insertUpHistoryComponentsQuery, serviceOperationInfo);
            }

            // The OEM row is typed "S" and is added only for a non-empty component name. Its
            // versions may be null, which is what GenerateOemVersionInfo returns when no starting
            // version is found.
            if (!string.IsNullOrEmpty(oemComponentName))
            {
                var oemComponentOperationInfo = new
                {
                    UpdateID = updateId,
                    ComponentName = oemComponentName,
                    ComponentType = "S",
                    FromVersion = oemFromVersion,
                    ToVersion = oemToVersion
                };
                _logger.LogInformation("Inserting record for the {OemComponent} OEM component in the UPHistoryComponents table...", oemComponentName);
                _dbAccessor.Execute(insertUpHistoryComponentsQuery, oemComponentOperationInfo);
            }
        }

        /// <summary>
        /// With a PatchNumber, each string is currentVersion followed by that number with dots
        /// turned into dashes; otherwise DisplayVersion is used. For example, "24.105" and
        /// PatchNumber "3.1" give "24.1053-1". Without current metadata the starting version is
        /// currentVersion unchanged. patchInformation must not be null.
        /// </summary>
        protected (string fromVersion, string toVersion) GenerateVersionInfo(PatchInformation currentMeta, PatchInformation patchInformation, string currentVersion)
        {
            string fromVersion = currentVersion;
            if (currentMeta != null)
            {
                fromVersion = currentMeta.PatchNumber != null
                    ? currentVersion + currentMeta.PatchNumber.Replace(".", "-")
                    : currentMeta.DisplayVersion;
            }

            var toVersion = patchInformation.PatchNumber != null
                ? currentVersion + patchInformation.PatchNumber.Replace(".", "-")
                : patchInformation.DisplayVersion;

            return (fromVersion, toVersion);
        }

        /// <summary>
        /// The starting version comes from the current metadata when it has one, and otherwise
        /// from the Version table.
        /// </summary>
        protected (string fromVersion, string toVersion) GenerateOemVersionInfo(PatchInformation currentMeta, PatchInformation patchInformation)
        {
            string fromVersion = null;
            if (currentMeta != null && !string.IsNullOrEmpty(currentMeta.OemDisplayVersion))
            {
                fromVersion = currentMeta.OemDisplayVersion;
            }
            else
            {
                // Retrieve info on the current OEM version from the Version table
                string currentOemVersion = GetOemCurrentVersion(patchInformation.OemComponentName);
                if (string.IsNullOrEmpty(currentOemVersion))
                {
                    _logger.LogWarning("Failed to find the OEM version for the {ComponentName} component", patchInformation.OemComponentName);
                    // Both values come back null here, even though the target version is known.
                    return (fromVersion: null, toVersion: null);
                }
                fromVersion = currentOemVersion;
            }

            // Taken as is from the patch metadata, so it may itself be null or empty.
            var toVersion = patchInformation.OemDisplayVersion;

            return (fromVersion, toVersion);
        }

        /// <summary>
        /// Retrieves the current version of an OEM component from the Version table
        /// </summary>
        /// <param name="oemComponentName">The name of the OEM component</param>
        /// <returns>The current version of the OEM component, or null if not found</returns>
        protected string GetOemCurrentVersion(string oemComponentName)
        {
            // A null or empty name skips the query entirely.
            if (string.IsNullOrEmpty(oemComponentName))
            {
                return null;
            }

            // Type "S" matches the type that UpdatePatchHistory writes for OEM component rows.
            var query = "SELECT Version FROM Version WHERE ComponentName = @ComponentName AND ComponentType = 'S'";
            var queryParameters = new { ComponentName = oemComponentName };
            
            try
            {
                // Only the first row is read. A null result from Query or an empty result set
                // leaves result null.
                dynamic result = _dbAccessor.Query<object>(query, queryParameters)?.FirstOrDefault();
            
                // A missing row, or a Version that is not a string, counts as not found.
                if (result?.Version is string version)
                {
                    _logger.LogInformation("Retrieved the version for the {ComponentName} component: {Version}", oemComponentName, version);
                    return version;
                }

                _logger.LogWarning("Failed to find the version for the {ComponentName} component", oemComponentName);
                return null;
            }
            catch (Exception ex)
            {
                // Any exception from the query or from reading Version on the dynamic row is
                // logged and turned into null, so callers see null for both "absent" and "failed".
                _logger.LogError(ex, "Failed to retrieve the version for the {ComponentName} component", oemComponentName);
                return null;
            }
        }
    }
}
