using Microsoft.Extensions.Logging;
using JALMEFEN.DbServices.Points;

namespace PatchTool.SqlServices
{
    /// <summary>
    /// This class provides logging events and actions for network steps execution progress.
    /// </summary>
    internal class LoggingExecutionObserver : SimpleExecutionObserver
    {
        /// <summary>
        /// Supplied by the caller; every progress, warning and problem event goes through this
        /// logger.
        /// </summary>
        private readonly ILogger _logger;

        public LoggingExecutionObserver(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Logging net progress executed.
        /// </summary>
        /// <param name="name">The name of the patch (batch).</param>
        /// <param name="progressNormalized">The float value of executed steps normalized to the open interval (0, 1).</param>
        protected override void ProgressNormalized(string name, float progressNormalized) =>
            _logger.LogInformation("[SQL Batch] {Progress:P0} - {BatchName}", progressNormalized, name);
            
        /// <summary>
        /// Logging warning messages.
        /// </summary>
        /// <param name="ex">Executed step exception.</param>
        public override void Warning(System.Exception ex) =>
            _logger.LogWarning(ex, "[SQL Batch] Warning: {Message}", ex.Message);
            
        /// <summary>
        /// Logging problem with executed patch.
        /// </summary>
        /// <param name="ex">Executed step exception.</param>
        /// <returns>Return exception-handling results.</returns>
        public override ActionOnException Problem(System.Exception ex)
        {
            _logger.LogError(ex, "[SQL Batch] Error during batch execution: {Message}", ex.Message);
            // Interrupt stops the remaining steps of the batch after the first problem; the error
            // is logged first so the cause is kept even when execution stops.
            return ActionOnException.Interrupt;
        }
    }
}
