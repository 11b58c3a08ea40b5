/*
 * Runs queued table-transfer tasks one at a time on the calling thread. StartSync drains Tasks
 * through fetchAndRunNextTask, which passes each task to RunSingleTask. RunSingleTask brackets
 * RunSingleTaskImpl with TaskStarted and TaskEnded and asks the observer how to handle failures.
 * Every dequeued task is added to CompletedTasks, whether it failed or not.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using JALMEFEN.DbServices.Points;

namespace JALMEFEN.BulkInsert.Provider
{
	public class BatchTransferExecutorSync
	{
		protected static readonly object _syncRoot = new object();

		protected readonly string OperationName;
		public readonly DataTransferObserver Observer;

        public readonly ConcurrentQueue<TransferTableTask> Tasks = new ConcurrentQueue<TransferTableTask>();
        public readonly ConcurrentBag<TransferTableTask> CompletedTasks = new ConcurrentBag<TransferTableTask>();

        public BatchTransferExecutorSync(DataTransferObserver observer, string operationName = null)
        {
            Observer = observer;
            OperationName = operationName;
        }

        /// <summary>
        /// Returns false both when the queue is empty and when the task just run failed, so one
        /// failed task ends the whole batch and the remaining tasks stay queued.
        /// </summary>
        protected bool fetchAndRunNextTask()
        {
            if (Tasks.TryDequeue(out var task))
            {
                bool succeeded = RunSingleTask(task);
                CompletedTasks.Add(task);
                if (succeeded)
                    return true;
            }

            return false;
        }

        public void StartSync()
        {
            Observer.BatchStarted(Tasks.Count);

            try
            {
                var hasTasks = true;
                while (hasTasks)
                {
                    hasTasks = fetchAndRunNextTask();
                }
            }
            catch (Exception ex)
            {
                // Reached only by exceptions that RunSingleTask lets through, such as thread
                // aborts, interrupts or a ThrowException choice. Unless the observer again chooses
                // ThrowException, the batch stops quietly and BatchEnded is not reported.
                Observer.ReportError(ex);
                var recoverMethod = Observer.AskHowToRecoverFromError(ex);
                if (recoverMethod == ActionOnException.ThrowException)
                    throw;

                return;
            }

            Observer.BatchEnded();
        }


		protected virtual bool RunSingleTask(TransferTableTask task)
		{
			bool succeeded;
			do
			{
				succeeded = false;
				Observer.TaskStarted(task);
				try
				{
					succeeded = RunSingleTaskImpl(task);
				}
				catch (ThreadAbortException)
				{
					throw;
				}
				catch (ThreadInterruptedException)
				{
					throw;
				}
				catch (Exception ex)
				{
					Observer.ReportError(ex);
					var recoverMethod = Observer.AskHowToRecoverFromError(ex);
					switch (recoverMethod)
					{
						case ActionOnException.Ignore:
							succeeded = false;
							break;
						case ActionOnException.ThrowException:
							throw;

						case ActionOnException.RetryPutServer:
						case ActionOnException.IgnoreOnServer:
							// In a do-while, continue jumps to the always-true condition, so the
							// same task is started again and TaskStarted fires once per attempt.
							continue;
					}
				}

				break;
			} while (true);

			Observer.TaskEnded(task);
			return succeeded;
		}
        protected virtual bool RunSingleTaskImpl(TransferTableTask task)
        {
			return task.CreateExecutor().Start(Observer);
        }
	}
}
