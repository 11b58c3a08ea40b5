/*
 * Runs one command's generated SQL statements on an IDbCommand from a provider and turns database
 * failures into decisions. Each statement is executed, timed and reported to the events observer.
 * A failure is explained by the command itself or by the point's common explanation, and the
 * chosen ActionOnException decides what follows: repeating the statement, restarting the whole
 * command on a new IDbCommand, skipping, or aborting. A timeout that fires before the set limit is
 * offered to the command first.
 */
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Scripting;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Model.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace JALMEFEN.DbServices.Points.DbmsBase
{
    /// <summary>
    /// retiresCount is a field, so retries counted across repeated statements and command restarts
    /// are all visible to whatToDoOnFalseTimeout.
    /// </summary>
    public class DefaultExecutor<TCmd> : CommandExecutorBase where TCmd : CommandBase
    {
        protected readonly PointDbmsBase point;
        protected readonly TCmd cmdBase;
        protected readonly ExecutionContext context;
        protected int timeout;
        protected int retiresCount;

        public DefaultExecutor(PointDbmsBase point, TCmd command, ExecutionContext context)
        {
            this.point = point;
            this.cmdBase = command;
            this.context = context;
            // Computed once per executor from the point default, the context multiplier and the
            // command's requested factor; for example 30 × 2 × 3 gives 180 seconds.
            timeout = SafeMultTimeouts();
        }

        int SafeMultTimeouts()
        {
            try
            {
                return checked(point.DefaultCommandTimeout * context.TimeoutMultiplier * cmdBase.TimeOutRequested);
            }
            catch (OverflowException)
            {//we do not want 'overflow' exception to be done here, it will be generated in query generation step by OpenForReader()
                // Any product above the int range becomes int.MaxValue. CorrectCommand later cuts
                // every command timeout down to 2147483 seconds.
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Statements are produced on demand for each command object; subclasses can override this
        /// to build statements that depend on the live command.
        /// </summary>
        protected virtual IEnumerable<string> getNextQuery(IDbCommand dbCmd)
        {
            return cmdBase.getSQL(point.Scripter, context.SqlOptions);
        }

        /// <summary>
        /// The outer loop exists only for RepeatCommand: the command is disposed, a new one is
        /// taken from cmdProvider, and every statement is regenerated and run again. Returns null
        /// on AbortSilently, 1 on SkipToNextCommand and -2 when no statement is produced. Otherwise
        /// it returns the last statement's result, which is -1 when that statement is blank and -3
        /// when it was skipped.
        /// </summary>
        public override int? Execute(Func<IDbCommand> cmdProvider)
        {
            while (true)
            {
                using (var cmd = cmdProvider.Invoke())
                {
                    int? result = null;
                    bool repeatCommand = false;
                    cmd.CommandTimeout = timeout;
                    // Cancelling the context cancels the running command. The registration is
                    // disposed in finally, so a token that lives longer does not reach disposed
                    // commands.
                    var cancelRegistration = context.CancellationToken.Register(() => { cmd.Cancel(); });
                    try
                    {
                        int iQuery = -1; //we need to store number of query for line number calculation. It is better then using string.LineNumber.
                        foreach (var q in getNextQuery(cmd))
                        {
                            double secondsSpent = -1;
                            ++iQuery;
                            // Blank statements are not sent but still advance iQuery, so the line
                            // numbers of later statements stay aligned.
                            if (String.IsNullOrWhiteSpace(q))
                            {
                                result = -1;
                                continue;
                            }
                            // This loop reruns the same statement on RepeatQuery; every other
                            // outcome leaves it.
                            while (true)
                            {
                                cmd.CommandText = q;
                                try
                                {
                                    context.EventsObserver.BeforeSqlExecution(q, cmdBase);
                                    // secondsSpent is written in the finally block of
                                    // executeDbCommand. Even when execution throws, the caller's
                                    // variable therefore holds the elapsed time used in the
                                    // exception and in the timeout check.
                                    result = executeDbCommand(cmd, out secondsSpent);
                                    context.EventsObserver.AfterSqlExecution(cmdBase, iQuery, q, result, secondsSpent);
                                    ScriptExecutionException warning = cmdBase.validateResult(result, iQuery, q);
                                    if (warning != null)
                                    {
                                        warning.ScriptAt = context.SourceFile.AddLines(iQuery);
                                        warning.SecondsElapsed = secondsSpent;
                                        context.EventsObserver.Warning(warning);
                                    }
                                    break;//From the while(true)
                                }
                                catch (System.Data.Common.DbException exception)
                                {
                                    var cmdEx = cmdBase.ExplainException(exception) ?? point.GetCommonExceptionExplanation(exception, cmdBase, context, iQuery, q, secondsSpent); //not null anyway
                                    var doNext = default(ActionOnException?);
                                    // The command gets a say only when the timeout fired early. If
                                    // it answers null or AbortRethrow, the observer's Problem
                                    // decides instead.
                                    if (isFalseTimeoutException(cmdEx, cmd.CommandTimeout, secondsSpent))
                                    {//we have got a timeout exception but we can still read information from the server and decide to extend the timeout period
                                        doNext = cmdBase.whatToDoOnFalseTimeout(point, ref result, retiresCount);
                                        if (doNext != ActionOnException.AbortRethrow)
                                        {//no need to warning out for a dummy exception
                                            context.EventsObserver.Warning(cmdEx);
                                        }
                                    }
                                    if (doNext == null || doNext == ActionOnException.AbortRethrow)
                                        doNext = context.EventsObserver.Problem(cmdEx);
                                    // When the observer returns null, the statement keeps its
                                    // current result and execution moves on to the next statement.
                                    if (doNext != null)
                                    {
                                        switch (doNext.Value)
                                        {
                                            case ActionOnException.AbortRethrow:
                                                throw cmdEx;
                                            case ActionOnException.AbortSilently:
                                                return null;
                                            case ActionOnException.RepeatQuery:
                                                retiresCount = retiresCount + 1;
                                                continue;
                                            case ActionOnException.SkipToNextQuery:
                                                result = -3;
                                                break;
                                            case ActionOnException.RepeatCommand:
                                                retiresCount = retiresCount + 1;
                                                repeatCommand = true;
                                                break;
                                            case ActionOnException.SkipToNextCommand:
                                                //Currently, DbmsCommands are executed in the same transaction so no need to rollback separatelly. Otherwise rollback will be here.
                                                return 1;
                                        }
                                    }
                                    break;
                                }
                                catch (System.Exception exception)
                                {
                                    // Errors that are not database errors are reported as warnings
                                    // and rethrown unchanged; no retry is offered.
                                    context.EventsObserver.Warning(exception);
                                    throw;
                                }
                            }//while(true)
                            if (repeatCommand)
                                break;
                        }
                        if (repeatCommand)
                            continue;
                        if (iQuery == -1) return -2; // every query was skipped
                        return result;
                    }
                    finally
                    {
                        cancelRegistration.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Reads only the first row and types each field by the column at the same position;
        /// returns null when the query has no rows. columns needs at least as many entries as the
        /// reader has fields.
        /// </summary>
        protected object[] selectSignleRow(IDbCommand cmd, string query, TableColumn[] columns)
        {
            cmd.CommandText = query;
            DbAdapterBase.CorrectCommand(cmd);
            using (var dr = cmd.ExecuteReader())
            {
                int cntFields = dr.FieldCount;
                if (dr.Read())
                {
                    var row = new object[cntFields];
                    for (int iField = 0; iField < cntFields; iField++)
                    {
                        row[iField] = point.readColumnInDataReader(dr, columns[iField].Type, iField);
                    }
                    return row;
                }
                return null;
            }
        }

        /// <summary>
        /// Searches the whole chain of inner exceptions. A TimeoutException counts as false when
        /// the elapsed seconds are below the configured timeout: with 30 set, 4.5 spent gives true
        /// and 30.2 spent gives false.
        /// </summary>
        protected bool isFalseTimeoutException(Exception ex, int timeoutSet, double secondsSpent)
        {
            if (ex.InnerException != null && isFalseTimeoutException(ex.InnerException, timeoutSet, secondsSpent))
                return true;
            return ex is System.TimeoutException && timeoutSet > secondsSpent;
        }

        /// <summary>
        /// Clamps the timeout just before ExecuteNonQuery and returns that call's affected-row
        /// count.
        /// </summary>
        protected virtual int executeDbCommand(IDbCommand cmd, out double secondsSpent)
        {
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Restart();
                DbAdapterBase.CorrectCommand(cmd);
                return cmd.ExecuteNonQuery();
            }
            finally
            {
                if (sw.IsRunning)
                {
                    sw.Stop();
                }
                secondsSpent = sw.ElapsedTicks / (double)Stopwatch.Frequency;
            }
        }
    }
}
