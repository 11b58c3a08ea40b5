namespace JALMEFEN.DbServices.Points
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JALMEFEN.DbServices.Commands;

    /// <summary>
    /// Log the actions when an SQL command starts, during progress and results. Put the actions in queue according to how they are executed and their priority.
    /// </summary>
    public class SimpleExecutionObserver : IExecutionObserver
    {
        /// <summary>
        /// Queue per progressing action.
        /// </summary>
        readonly Stack<Tuple<float, float, string>> RunningProcesses = new Stack<Tuple<float, float, string>>();

        /// <summary>
        /// Queue the actions per name and progress status.
        /// </summary>
        /// <param name="name">Action's name</param>
        /// <param name="progress">Progress status</param>
        public void Progress(string name, float progress)
        {
            // Maps local progress through the frames from innermost to outermost. Example: an
            // outer frame of 0 to 0.5, an inner frame of 0.5 to 1 and a value of 0.5 give 0.75
            // first, then 0.375.
            float normalized = this.RunningProcesses.Aggregate(progress, (current, frame) => frame.Item1 + (frame.Item2 - frame.Item1) * current);

            this.ProgressNormalized(name, normalized);
        }

        /// <summary>
        /// Push (insert) the actions to top of the queue.
        /// </summary>
        /// <param name="minValue">The lowest progress value of the action to be queued up</param>
        /// <param name="maxValue">The highest progress value of the action to be queued up</param>
        /// <param name="processName">Action to be queued up</param>
        public void PushProgressFrame(float minValue, float maxValue, string processName)
        {
            // Frames must be popped in reverse order of pushing; popping with none left throws.
            this.RunningProcesses.Push(new Tuple<float, float, string>(minValue, maxValue, processName));
        }

        /// <summary>
        /// Pop (remove) the actions top of the queue.
        /// </summary>
        public void PopProgressFrame()
        {
            this.RunningProcesses.Pop();
        }

        /// <summary>
        /// Log event to name and progress status.
        /// </summary>
        /// <param name="name">Action's name</param>
        /// <param name="progressNormalized">Progress status</param>
        protected virtual void ProgressNormalized(string name, float progressNormalized)
        {
        }

        /// <summary>
        /// Unused handling warning exceptions.
        /// </summary>
        /// <param name="ex">Exception thrown by the code which handles it</param>
        public virtual void Warning(Exception ex)
        {
        }

        /// <summary>
        /// Before SQL script is executed.
        /// </summary>
        /// <param name="query">Query SQL script about to execute</param>
        /// <param name="command">Command code to be used for executing the SQL script</param>
        public virtual void BeforeSqlExecution(string query, CommandBase command)
        {
        }

        /// <summary>
        /// Handling exceptions.
        /// </summary>
        /// <param name="ex">Exception thrown by the code which handles it</param>
        /// <returns>Any exception thrown returns ActionOnException.AbortRethrow</returns>
        public virtual ActionOnException Problem(Exception ex)
        {
            // By default every problem aborts and rethrows.
            return ActionOnException.AbortRethrow;
        }

        /// <summary>
        /// Logs the actions once the SQL script is executed.
        /// </summary>
        /// <param name="queryText">SQL script executed</param>
        /// <param name="valueReturnedByQuery">Any value that was returned by the script</param>
        /// <param name="millisecondsTaken">Time in milliseconds elapsed for the execution of the script</param>
        public virtual void AfterSqlExecution(CommandBase cmd, int iQuery, string queryText, int? valueReturnedByQuery, double millisecondsTaken)
        {
        }

        /// <summary>
        /// Logs the actions after the SQL command is executed.
        /// </summary>
        /// <param name="cmd">Command executed</param>
        public virtual void AfterCommandExecution(CommandBase cmd)
        {
        }
    }
}
