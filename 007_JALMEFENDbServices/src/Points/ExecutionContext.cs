/*
 * Holds the settings one execution run carries: the observer that receives execution events, SQL
 * generation options, cancellation, and optional source position and update id. The constructor
 * guarantees an observer, so callers can raise events without a null check.
 */
namespace JALMEFEN.DbServices.Points
{
    using System;
    using System.Threading;
    using JALMEFEN.DbServices.Points.DbmsBase;
    using JALMEFEN.DbServices.Scripting;

    public class ExecutionContext
    {
        public IExecutionObserver EventsObserver { get; protected set; }

        public bool ConvertWikiToHtml { get; set; }

        public readonly SqlGenerationOptions SqlOptions = new SqlGenerationOptions();

        public PositionInFile SourceFile;

        public int? UpdateId;

        private int _timeoutMultiplier;
        public virtual int TimeoutMultiplier
        {
            // Values of 0 or below read back as 1, so a multiplier of 0 or -3 leaves timeouts
            // unchanged.
            get => Math.Max(this._timeoutMultiplier, 1);
            set => this._timeoutMultiplier = value;
        }

        public SessionState RequiredConditions { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public ExecutionContext(IExecutionObserver observer = null)
        {
            // With no observer given, a SimpleExecutionObserver is used, which ignores events and
            // answers AbortRethrow to problems.
            this.EventsObserver = observer ?? new SimpleExecutionObserver();
        }
    }
}
