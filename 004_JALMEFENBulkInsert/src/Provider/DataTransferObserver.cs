using JALMEFEN.DbServices.Points;
using JALMEFEN.Common;

namespace JALMEFEN.BulkInsert.Provider
{
	/// <summary>
	/// Track execution progress of Db schema transfer operation.
	/// </summary>
	/// <remarks>
	/// Methods of this class are called on a random worker thread.
	/// The implementation of this class should be thread safe.
	/// </remarks>
	public interface DataTransferObserver : JALMEFEN.DbServices.ModelSync.TransferOperationObserver
    {
        /// <summary>
        /// Lifecycle callbacks; the shown executors call TaskStarted, then TaskRunning zero or more
        /// times, then TaskEnded for each attempt that does not throw.
        /// </summary>
        void TaskStarted(TransferTableTask task);
        void TaskRunning(int rowsProcessed);
        void TaskEnded(TransferTableTask task);
        void BatchEnded();
        void BatchStarted(int cntTasksEstimate);
    }

	/// <summary>
	/// A no-op observer; any error aborts the batch because recovery always throws.
	/// </summary>
	public class SimpleDataTransferObserver : DataTransferObserver
	{
        public void ReportError(System.Exception ex)
        {
        }

        public ActionOnException AskHowToRecoverFromError(System.Exception ex)
        {
            return ActionOnException.ThrowException;
        }

        public void TaskStarted(TransferTableTask task)
        {
        }

        public void TaskRunning(int rowsProcessed)
        {
        }

        public void TaskEnded(TransferTableTask task)
        {
        }

        public void BatchEnded()
        {
        }

        public void BatchStarted(int cntTasksEstimate)
        {
        }
    }
}
