using JALMEFEN.BulkInsert.Provider;
using System;
using System.Threading.Tasks;

namespace JALMEFEN.BulkInsert.Provider
{
	/// <summary>
	/// Должен выполнить операцию массового копирования.
	/// Принимает на вход список таблиц который нужно скопировать <see cref="TransferTableTask"/>
	/// </summary>
	public class BatchTransferExecutor : BatchTransferExecutorSync
	{
		public BatchTransferExecutor(DataTransferObserver observer, string operationName = null) : base(observer, operationName)
		{
		}

		/// <summary>
		/// Выполняет копирование параллельно в нескольких подключениях
		/// </summary>
		public bool StartAsync(int maxParallelism = 2)
		{
			Observer.BatchStarted(Tasks.Count);

			Parallel.ForEach(
				Tasks,
				new ParallelOptions { MaxDegreeOfParallelism = maxParallelism },
				(task, state) =>
				{
					try
					{
						// Each iteration fetches its own job instead of using the enumerated item;
						// Stop ends the loop once none remain.
						if (!fetchAndRunNextTask()) // Завершаем так как больше задач нету.
							state.Stop();
					}
					catch (Exception ex)
					{
						Observer.ReportError(ex);
						
						// Cancel rethrows, which propagates out of Parallel.ForEach as an
						// AggregateException, so BatchEnded is never reported for a cancelled
						// batch.
						if(Observer.AskHowToRecoverFromError(ex) == JALMEFEN.DbServices.Points.ActionOnException.Cancel)
						{
							throw;
						}

						// Break stops new iterations from starting while those already running
						// finish.
						state.Break();
					}
				});
			
			Observer.BatchEnded();
			
			return true;
		}
	}
}
