/*
 * Records failed pivot-table migrations. Each logging method produces an exception and passes it
 * to the execution observer as a warning only when ReportErrors is set. It then adds a failure
 * entry to the shared MigrationResult in every case. The overload taking PivotTableCombinedData
 * takes the screen, name, ID and note ID from it and passes them to the overload with explicit
 * identifiers, which builds the message. Callers read MigrationResult afterwards to get every
 * failure collected during the run.
 */
using System;
using JetBrains.Annotations;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Points;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	internal class MigrationErrorLogger
	{
		private readonly IExecutionObserver _observer;

		public MigrationErrorLogger([NotNull] IExecutionObserver observer,
									[NotNull] MultiplePivotsMigrationResult migrationResult,
									bool reportErrors)
		{
			// Both the observer and the result go through CheckIfNull before being stored;
			// ReportErrors is fixed for the lifetime of the logger.
			_observer = observer.CheckIfNull(nameof(observer));
			ReportErrors = reportErrors;
			MigrationResult = migrationResult.CheckIfNull(nameof(migrationResult));
		}

		public bool ReportErrors { get; }
		public MultiplePivotsMigrationResult MigrationResult { get; }

		public void LogGridDataPresentationGenerationException(PivotTableCombinedData pivotCombinedData,
															   Exception exception,
															   string operationDescription)
		{
			LogGridDataPresentationGenerationException(screenID: pivotCombinedData.PivotTable.ScreenID,
													   pivotName: pivotCombinedData.PivotName,
													   pivotTableID: pivotCombinedData.PivotTable.PivotTableID,
													   pivotNoteID: pivotCombinedData.PivotTable.NoteID,
													   exception: exception,
													   operationDescription: operationDescription);
		}

		public void LogGridDataPresentationGenerationException(string screenID,
															   string pivotName,
															   int? pivotTableID,
															   Guid? pivotNoteID,
															   Exception exception,
															   string operationDescription)
		{
			// For example, operationDescription "build grid", pivot "Sales", ID 5 and screen "SC1"
			// give: Failed to build grid for pivot table "Sales" with ID "5" for screen "SC1" due
			// to an error, followed by a line break and the exception message; a null ID
			// interpolates as empty quotes.
			string errorMessage = $"Failed to {operationDescription} for pivot table \"{pivotName}\" " +
								  $"with ID \"{pivotTableID}\" for screen \"{screenID}\" due to ";
			errorMessage += exception != null
								? "an error:\r\n" + exception.Message
								: "an error.";

			// The original exception is kept as the inner exception only when one was supplied.
			Exception error = exception != null
								  ? new PivotMigrationException(errorMessage, exception)
								  : new PivotMigrationException(errorMessage);

			if (ReportErrors)
			{
				_observer.Warning(error);
			}

			// The failure is recorded whether or not a warning was emitted, and its description is
			// the composed message rather than the raw exception text.
			var result = PivotMigrationResult.Failure(pivotTableID: pivotTableID,
													  pivotNoteID: pivotNoteID,
													  pivotName: pivotName,
													  description: errorMessage);
			MigrationResult.AddMigrationResult(result);
		}

		/// <summary>
		/// Unlike the overload above, the given exception is reported unchanged and its Message
		/// becomes the description, so exception must not be null; the name comes from
		/// PivotTable.Name.
		/// </summary>
		public void LogCustomException(PivotTableWithFilterData pivotWithFilter, Exception exception)
		{
			if (ReportErrors)
			{
				_observer.Warning(exception);
			}

			var result = PivotMigrationResult
						 .Failure(pivotTableID: pivotWithFilter.PivotTable.PivotTableID,
								  pivotNoteID: pivotWithFilter.PivotTable.NoteID,
								  pivotName: pivotWithFilter.PivotTable.Name,
								  description: exception.Message);
			MigrationResult.AddMigrationResult(result);
		}
	}
}
