namespace JALMEFEN.DbServices.Points
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JALMEFEN.DbServices.Commands;

    /// <summary>
    /// Extending bulk multiple observers through chainning.
    /// </summary>
    public class ChainExecutionObserver : SimpleExecutionObserver
    {
        /// <summary>
        /// List of the chainned multiple observers.
        /// </summary>
        private List<IExecutionObserver> observers = new List<IExecutionObserver>();

        /// <summary>
        /// Constructor. Sets the <see cref="observers" />.
        /// </summary>
        /// <param name="observers">Different observers</param>
        public ChainExecutionObserver(params IExecutionObserver[] observers)
        {
            // Null observers are dropped, so every later loop can call members without a null
            // check.
            this.observers = observers.Where(o => o != null).ToList();
        }

        /// <summary>
        /// Record what executed and how long it has took.
        /// </summary>
        /// <param name="queryText">Full text of the SQL query</param>
        /// <param name="valueReturnedByQuery">Query execution result</param>
        /// <param name="millisecondsTaken">Time the query has spent in milliseconds</param>
        public override void AfterSqlExecution(CommandBase cmd, int iQuery, string queryText, int? valueReturnedByQuery, double millisecondsTaken)
        {
            foreach (IExecutionObserver o in this.observers)
            {
                o.AfterSqlExecution(cmd, iQuery, queryText, valueReturnedByQuery, millisecondsTaken);
            }
        }

        /// <summary>
        /// Before execution initialization.
        /// </summary>
        /// <param name="query">Full text of the SQL query</param>
        /// <param name="command">Command being executed</param>
        public override void BeforeSqlExecution(string query, CommandBase command)
        {
            foreach (IExecutionObserver o in this.observers)
            {
                o.BeforeSqlExecution(query, command);
            }
        }

        /// <summary>
        /// Exception while executing the action.
        /// </summary>
        public override ActionOnException Problem(Exception ex)
        {
            // Only the first observer decides how an exception is handled. With no observers this
            // throws InvalidOperationException.
            return this.observers.First().Problem(ex);
        }

        /// <summary>
        /// Problem occured while executing the action.
        /// </summary>
        /// <param name="ex">Exception thrown</param>
        public override void Warning(Exception ex)
        {
            foreach (IExecutionObserver o in this.observers)
            {
                o.Warning(ex);
            }
        }

        /// <summary>
        /// Progress of an action.
        /// </summary>
        /// <param name="name">Action's name</param>
        /// <param name="progressNormalized">Progress status</param>
        protected override void ProgressNormalized(string name, float progressNormalized)
        {
            // Each child gets the already-mapped progress value, and its own frame stack maps it
            // again.
            foreach (IExecutionObserver o in this.observers)
            {
                o.Progress(name, progressNormalized);
            }
        }

        /// <summary>
        /// Log the actions after the SQL command is executed.
        /// </summary>
        /// <param name="cmd">Command executed</param>
        public override void AfterCommandExecution(CommandBase cmd)
        {
            foreach (IExecutionObserver o in this.observers)
            {
                o.AfterCommandExecution(cmd);
            }
        }
    }
}
