using System.Linq;
using System.Collections;
using System.Collections.Generic;
using JALMEFEN.BulkInsert.Provider.RowTransforms;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model;

namespace JALMEFEN.BulkInsert.Provider
{
	/// <summary>
	/// Describes a task of transfering row from one table to another, possibly mapping columns and converting data.
	/// </summary>
	/// <remarks>
	/// Thread safety: This object should be read-only for harmless sharing between threads.
	/// But it contains table adapters, and they are usually not thread-safe due to the nature of connections to database.
	/// </remarks>
	public class TransferTableTask
	{
		/// <summary>
		/// Destination table adapter.
		/// This adapter is responsible for determining the destination table name.
		/// </summary>
		public ITableAdapter Destination;

		/// <summary>
		/// This flag turns on or locks the destination table during transfer, possibly very important performance setting.
		/// It should be true in the case if all other actors are stopped from accessing this table while the transfer is executing.
		/// If true, the transfer should use optimal mechanism to migrate data, probably locking the source and destination tables during the transfer.
		/// </summary>
		public bool MayLockDestination;

		/// <summary>
		/// This mask shows if the table will be cleared before applying the task. 
		/// True is assumed by default.
		/// </summary>
		public bool? ClearDestination { get; set; }

		/// <summary>
		/// Source table adapter.
		/// This adapter is responsible for determining the source table name.
		/// </summary>
		public ITableAdapter Source;

		/// <summary>
		/// Filtering expression to fetch only the data that is actually going to be reinserted.
		/// </summary>
		public YaqlCondition SourceFilter;

		/// <summary>
		/// Subscribes to two events during operation, check and filter rows according to special business logic.
		/// </summary>
		public readonly List<ITransferTrigger> Triggers = new List<ITransferTrigger>();

		/// <summary>
		/// Transformations that are applied on the source data to obtain target data.
		/// </summary>
		public readonly List<IRowTransform> Transforms = new List<IRowTransform>();

		/// <summary>
		/// This mask shows if the source data is to be appended to the destination table. 
		/// False is assumed by default.
		/// </summary>
		public bool AppendData { get; set; }

		/// <summary>
		/// This mask shows if the destination schema must be synchronized to match the table header. 
		/// True is assumed by default.
		/// </summary>
		public bool? SynchronizeSchema { get; set; }

		public TransferTableTask()
		{
		}
		/// <summary>
		/// The copy keeps Source, Destination, filter, transforms, lock and append flags. Triggers,
		/// ClearDestination and SynchronizeSchema are not copied. The transform list is new, but
		/// its transform instances are shared.
		/// </summary>
		public TransferTableTask(TransferTableTask task)
		{
			Source = task.Source;
			Destination = task.Destination;
			SourceFilter = task.SourceFilter;
			Transforms = new List<IRowTransform>(task.Transforms);
			MayLockDestination = task.MayLockDestination;
			AppendData = task.AppendData;
		}
		public Executor CreateExecutor()
		{
			return new Executor(this);
		}

		public override string ToString()
		{
			// This throws if Source or Destination is null.
			return $"{Source.TableName}[{Source.GetType().Name}] => {Destination.TableName}[{Destination.GetType().Name}]";
		}

		/// <summary>
		/// Runs one transfer. The transforms and triggers keep column indexes from the header pass,
		/// so instances are not reused concurrently.
		/// </summary>
		public class Executor
		{
			public Executor(TransferTableTask transferTableTask)
			{
				this.task = transferTableTask;
			}

			public bool Start(DataTransferObserver observer)
			{
				task.Destination.AppendMode = task.AppendData;
				// Rows are produced lazily, so reading, triggers and transforms all run inside
				// WriteRows.
				task.Destination.WriteRows(ReadAndTransformRows(), task.MayLockDestination, observer.TaskRunning);

				// Returns true whenever WriteRows returns; failures reach the caller only as
				// exceptions.
				return true;
			}

			private IEnumerable<object[]> ReadAndTransformRows()
			{
				var transforms = task.Transforms;
				var triggers = task.Triggers;

				var cntTransforms = transforms.Count;
				var cntTriggers = triggers.Count;

				var triggerActive = new bool[cntTriggers];

				bool firstRow = true;
				// Header setup happens on the first row. An empty source never calls
				// WillTransformHeader, TransformHeader or SetIncomingDataColumns.
				foreach (var row in task.Source.ReadRows(task.SourceFilter, null, null))
				{
					if (firstRow)
					{
						var header = task.Source.Header.Columns;
						for (int i = 0; i < cntTriggers; i++)
						{
							// Triggers see the original source header, before any transform
							// changes column positions.
							triggerActive[i] = triggers[i].WillTransformHeader(header);
						}

						for (int i = 0; i < cntTransforms; i++)
						{
							// Each transform gets the previous one's output header, so the order
							// of transforms must match the order in TransformRow.
							header = transforms[i].TransformHeader(header);
						}

						task.Destination.SetIncomingDataColumns(header);

						firstRow = false;
					}

					var modifiedRow = row;
					var skipRow = false;
					// Triggers see the untransformed row, with indexes from the original header.
					// The first SkipToNextRow stops checking the others.
					for (int i = 0; i < cntTriggers && !skipRow; i++)
					{
						if (triggerActive[i])
						{
							var decision = triggers[i].MakeDecisionForRow(modifiedRow);
							switch (decision)
							{
								case TransferTriggerDecision.Continue:
									break;
								case TransferTriggerDecision.StopProcessing:
									// StopProcessing ends the whole enumeration, so later rows are
									// never read.
									yield break;
								case TransferTriggerDecision.SkipToNextRow:
									skipRow = true;
									break;
							}
						}
					}

					if (skipRow)
						continue;

					for (int i = 0; i < cntTransforms; i++)
					{
						modifiedRow = transforms[i].TransformRow(modifiedRow);
					}

					yield return modifiedRow;
				}
			}

			private readonly TransferTableTask task;
            private readonly Dictionary<string, int> columnIndexByName = new Dictionary<string, int>();
		}
	}
}
