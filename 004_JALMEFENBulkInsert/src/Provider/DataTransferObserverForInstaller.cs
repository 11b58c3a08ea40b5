/*
 * Turns transfer events into fractional progress reports for an IExecutionObserver and passes
 * error-recovery questions to its Problem method. BatchStarted must run first, since it stores the
 * task count that every later fraction divides by. Started tasks are remembered per managed
 * thread, so TaskRunning, which gets only a row count, can name the table being copied on its
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using JALMEFEN.DbServices.Points;

namespace JALMEFEN.BulkInsert.Provider
{
	/// <summary>
	/// This is a helper class that wraps an observer which implements <see cref="IExecutionObserver"/> interface.
	/// </summary>
	/// <remarks>
	/// Methods of this class are called on a random worker thread.
	/// </remarks>
	public class DataTransferObserverForInstaller : DataTransferObserver
	{
		/// <summary>
		/// Keyed by managed thread id; TaskEnded removes an entry and BatchEnded clears them all.
		/// </summary>
		readonly ConcurrentDictionary<int, TransferTableTask> currentTasks = new ConcurrentDictionary<int, TransferTableTask>();

		private readonly IExecutionObserver Observer;
		int tasksDone;
		int cntTasks;

		public DataTransferObserverForInstaller(IExecutionObserver observer)
		{
			this.Observer = observer;
		}
		public void ReportError(Exception ex)
		{
		}
		public ActionOnException AskHowToRecoverFromError(Exception ex)
		{
			return Observer.Problem(ex);
		}

		public void TaskStarted(TransferTableTask task)
		{
			currentTasks[Thread.CurrentThread.ManagedThreadId] = task;

			var n = Volatile.Read(ref tasksDone);
			Observer.Progress(task.Source.TableName + " (started)", (n + 0.001f) / cntTasks);
		}
		public void TaskRunning(int rowsProcessed)
		{
			if (!currentTasks.TryGetValue(Thread.CurrentThread.ManagedThreadId, out var task))
				return;

			var n = Volatile.Read(ref tasksDone);
			var currentProgress = (float)n;
			Observer.Progress(task.Source.TableName + " (" + rowsProcessed + " rows)", currentProgress / cntTasks);
		}
		public void TaskEnded(TransferTableTask task)
		{
			// The increment is atomic because tasks may end on different worker threads; n is the
			// completed count including this task.
			var n = Interlocked.Increment(ref tasksDone);
			Observer.Progress("Task ended: " + task, (n + 0.999f) / cntTasks);

			currentTasks.TryRemove(Thread.CurrentThread.ManagedThreadId, out _);

		}
		public void BatchStarted(int cntTasksEstimate)
		{
			cntTasks = cntTasksEstimate;
			Observer.Progress("Batch started", 0);
		}
		public void BatchEnded()
		{
			Observer.Progress("Batch ended", 1.0f);

			currentTasks.Clear();
		}
	}
}
