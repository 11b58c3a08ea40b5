/*
 * Adapts installer progress and errors to one of two external callback shapes, and turns the
 * caller's answer into an action on exceptions. Both constructors leave OnEvent set; the
 * integer-callback constructor routes every event through EventSink.
 */
using JALMEFEN.DbServices.Points;
using System;

namespace JALMEFEN.BulkInsert.Installer
{
    public class ExternalInstallExecutionObserver : SimpleExecutionObserver
    {
        public readonly Func<SqlEvent, SqlEventReaction> OnEvent;
        /// <summary>
        /// Set only by the integer-callback constructor; it stays null when the SqlEvent
        /// constructor is used.
        /// </summary>
        private Func<string, double, int, int> extObserver;

        public ExternalInstallExecutionObserver(Func<SqlEvent, SqlEventReaction> eventsObserver)
        {
            OnEvent = eventsObserver ?? (a => SqlEventReaction.Ignore);
        }

        public ExternalInstallExecutionObserver(Func<string, double, int, int> eventsObserver)
        {
            // A missing callback always answers 2, which EventSink maps to Ignore.
            extObserver = eventsObserver ?? ((message, completion, type) => 2);
            OnEvent = EventSink;
        }

        private SqlEventReaction EventSink(SqlEvent sqlEvent)
        {
            if (sqlEvent.Error == null)
            {
                // Progress without an error always carries the IncrementStep type, and the
                // callback's answer is discarded.
                extObserver(sqlEvent.Message, sqlEvent.Completion, (int)SqlEventType.IncrementStep);
                return SqlEventReaction.Ignore;
            }
            var message = String.Format("{0}\n\n{1}", sqlEvent.Message, sqlEvent.Error.Message);
            var res = extObserver(message, sqlEvent.Completion, (int)sqlEvent.Type);
            // Maps the callback's answer: 0 to Abort, 1 to Retry and 2 to Ignore; any other value
            // throws.
            switch (res)
            {
                case 0:
                    return SqlEventReaction.Abort;
                case 1:
                    return SqlEventReaction.Retry;
                case 2:
                    return SqlEventReaction.Ignore;
                default:
                    throw new Exception(String.Format("Invalid return parameter from callback: {0}", res));
            }
        }

        public override ActionOnException Problem(Exception ex)
        {
            switch (OnEvent(new SqlEvent(ex)))
            {
                case SqlEventReaction.Abort:
                    return ActionOnException.Interrupt;
                case SqlEventReaction.Ignore:
                    // Ignoring a problem still reports it rather than dropping it; an unrecognised
                    // reaction interrupts.
                    return ActionOnException.Report;
                case SqlEventReaction.Retry:
                    return ActionOnException.Retry;
                default:
                    return ActionOnException.Interrupt;
            }
        }

        protected override void ProgressNormalized(string name, float completion)
        {
            // The reaction returned for a progress event is not used.
            OnEvent(new SqlEvent(name, completion));
        }
    }
}
