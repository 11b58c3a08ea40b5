/*
 * Loads pivot grid views from the GridDataPresentation table for one company, fixes one kind of
 * inconsistent record and records each unreadable row as a failure for the migration result.
 * GetExistingPivotGridViewsIn26R2 first fetches raw rows through GetGridDataPresentationRawData,
 * using the query built by CreateGridDataPresentationDataQuery. That query keeps rows that match
 * the company condition, have the pivot type and have the results view name. Each row is then
 * parsed by ParseGridDataPresentationRow. On failure, that method returns an error and also adds a
 * failure entry to the shared MultiplePivotsMigrationResult, which the caller receives together
 * with the parsed views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	internal static class GridDataPresentationRepository
	{
		/// <summary>
		/// These are the columns selected from GridDataPresentation. The position of each name is
		/// the index of its value in a returned row, and ParseGridDataPresentationRow reads those
		/// values by fixed numbers. Reordering this list therefore needs the same change there.
		/// Every name must exist in the schema, or the whole read fails.
		/// </summary>
		private static readonly string[] _gridPresentationDataColumns = new[]
		{
			"CompanyID",
			"PresentationID",
			"ScreenID",
			"GraphViewName",
			"Name",
			"Type",
			"UserName",
			"IsShared",
			"IsDefault",
			"NoteID",
			"RefNoteID",
			"FilterID",
			"CreatedByID"
		};

		/// <summary>
		/// Retrieves (from a database) the existing <see cref="JALMEFEN.Data.Maintenance.GI.GIDesignPivotView">pivot grid views</see> inside <see cref="JALMEFEN.Data.Maintenance.GI.GIDesign">reports</see>
		/// </summary>
		public static GridDataPresentationRetrievalResult GetExistingPivotGridViewsIn26R2(
			PointDbmsBase point, CompanyHeader company, List<CompanyHeader> allCompanies,
			IExecutionObserver observer)
		{
			ResultOrError<List<object[]>> resultOrErrorRawGridDataPresentationsData = GetGridDataPresentationRawData(point, company, allCompanies);
			// If the table or a column is missing, or the query throws, both parts of the result
			// are null rather than empty, so the caller must check for null. The observer is
			// warned only when ReportErrors is on.
			if (resultOrErrorRawGridDataPresentationsData.IsError)
			{
				// No need to process further - we do not have the grid data presentations
				if (PivotTablesMigrationUpgradeStep.ReportErrors)
				{
					observer.Warning(resultOrErrorRawGridDataPresentationsData.Error);
				}
				return new GridDataPresentationRetrievalResult(parsedGridDataPresentationRecords: null, migrationResult: null);
			}

			// This collects failure entries for rows that cannot be parsed. It is filled during
			// parsing and returned even when some rows succeed.
			var migrationResult = new MultiplePivotsMigrationResult(null);
			List<GridDataPresentationData> basicGridViews = ParseRawGridDataPresentationData(resultOrErrorRawGridDataPresentationsData.Value,
				migrationResult, observer);

			return new GridDataPresentationRetrievalResult(basicGridViews, migrationResult);
		}

		private static List<GridDataPresentationData> ParseRawGridDataPresentationData(
			List<object[]> rawGridDataPresentationsData, MultiplePivotsMigrationResult migrationResult, IExecutionObserver observer)
		{
			// A non-shared view whose UserName is empty or whitespace has no owner name. It is
			// turned into a shared view and flagged as corrected. The warning depends on
			// ReportWarnings, but the change is made in every case.
			void CorrectPossibleDataConsistencyIssues(GridDataPresentationData gridDataPresentation)
			{
				if (Str.IsNullOrWhiteSpace(gridDataPresentation.UserName) && !gridDataPresentation.IsShared)
				{
					if (PivotTablesMigrationUpgradeStep.ReportWarnings)
					{
						string warningDetails =
							"The \"GridDataPresentation\" record with \"PresentationID\" " +
							$"\"{gridDataPresentation.PresentationID}\" and \"Name\" \"{gridDataPresentation.Name}\" " +
							"has an empty \"UserName\" field and is not a shared view. This grid view will be changed to a shared view by the migration process.";
						observer.Warning(new PivotMigrationException(warningDetails));
					}

					gridDataPresentation.IsShared = true;
					gridDataPresentation.WasDataCorrectionAppliedToRecord = true;
				}
			}

			if (rawGridDataPresentationsData.Count == 0)
			{
				return new List<GridDataPresentationData>();
			}

			var result = new List<GridDataPresentationData>(rawGridDataPresentationsData.Count);
			// A row that fails to parse is dropped in every case. ReportErrors only controls the
			// observer warning, because ParseGridDataPresentationRow has already recorded the
			// failure in migrationResult.
			foreach (object[] row in rawGridDataPresentationsData)
			{
				ResultOrError<GridDataPresentationData> parseAttempt = ParseGridDataPresentationRow(row, migrationResult);
				if (parseAttempt.IsError)
				{
					if (PivotTablesMigrationUpgradeStep.ReportErrors)
					{
						observer.Warning(parseAttempt.Error);
						continue;
					}
				}
				else
				{
					var pivotPresentation = parseAttempt.Value;
					// The query already filters on Type, but this check, which ignores case, drops
					// any parsed row whose Type is not the pivot value without a warning. Only the
					// rows kept here get the consistency correction.
					if (PivotTablePreferences.Values.GridPresentationType_Pivot_PascalCase.Equals(pivotPresentation.Type,
						    StringComparison.OrdinalIgnoreCase))
					{
						CorrectPossibleDataConsistencyIssues(pivotPresentation);
						result.Add(pivotPresentation);
					}
				}
			}

			return result;
		}

		private static ResultOrError<GridDataPresentationData> ParseGridDataPresentationRow(object[] row, MultiplePivotsMigrationResult migrationResult)
		{
			// This handles a null or short row. Because the row may be incomplete, values are read
			// with SafelyReadAt and parsed leniently. A failure entry without a company ID is
			// added to migrationResult, and the same message is returned as the error.
			PivotMigrationException ProcessRowInInconsistentFormat()
			{
				string errorDetailsOnRecordInInconsistentFormat =
					$"A pivot grid view record from the \"GridDataPresentation\" table has an unexpected format. " +
					$"Expected at least {_gridPresentationDataColumns.Length} columns, but got {(row?.Length ?? 0)}." +
					"The pivot tables data in the database have a data consistency issue";

				object rawGraphViewName = ParseUtils.SafelyReadAt(row, 4);
				string graphViewName = rawGraphViewName as string ?? rawGraphViewName?.ToString();
				Guid? noteID = ParseUtils.ParseAsGuid(ParseUtils.SafelyReadAt(row, 10));
				PivotMigrationResult migrationError = PivotMigrationResult.Failure(companyID: null, noteID, graphViewName, errorDetailsOnRecordInInconsistentFormat);

				migrationResult.AddMigrationResult(migrationError);

				return new PivotMigrationException(errorDetailsOnRecordInInconsistentFormat);
			}

			// Fewer than the 13 listed values means the row cannot be mapped. Longer rows are
			// accepted, and the extra values are ignored.
			if (row == null || row.Length < _gridPresentationDataColumns.Length)
			{
				return (PivotMigrationException)ProcessRowInInconsistentFormat();
			}

			object rawCompanyID = ParseUtils.SafelyReadAt(row, 0);
			object rawPresentationID = ParseUtils.SafelyReadAt(row, 1);
			object rawScreenID = ParseUtils.SafelyReadAt(row, 2);
			object rawGraphViewName = ParseUtils.SafelyReadAt(row, 3);
			object rawName = ParseUtils.SafelyReadAt(row, 4);
			object rawType = ParseUtils.SafelyReadAt(row, 5);
			object rawUserName = ParseUtils.SafelyReadAt(row, 6);
			object rawIsShared = ParseUtils.SafelyReadAt(row, 7);
			object rawIsDefault = ParseUtils.SafelyReadAt(row, 8);
			object rawNoteID = ParseUtils.SafelyReadAt(row, 9);
			object rawRefNoteID = ParseUtils.SafelyReadAt(row, 10);
			object rawFilterID = ParseUtils.SafelyReadAt(row, 11);
			object rawCreatedByID = ParseUtils.SafelyReadAt(row, 12);

			// All thirteen raw values are handed to GridDataPresentationData.Parse. A null Error
			// means success, and the parsed view is returned unchanged.
			ResultOrError<GridDataPresentationData> parseAttempt = GridDataPresentationData
				.Parse(rawCompanyID, rawPresentationID, rawScreenID,rawNoteID, rawGraphViewName, rawName, rawType, 
					rawUserName, rawIsShared, rawIsDefault, rawRefNoteID, rawFilterID, 
					rawCreatedByID);
			if (parseAttempt.Error == null)
			{
				// If we succeed, we do not need to process the failure
				return parseAttempt;
			}

			// On failure, the key fields are read again one by one so the message names those that
			// are still readable; text fields are added only when not blank. For example,
			// CompanyID 2 and Name "Sales" give: Failed to parse "GridDataPresentation" record
			// data with "CompanyID" "2" with "Name" "Sales", followed by the inner error on a new
			// line.
			int? improvedCompanyID = ParseUtils.ParseAsInt(rawCompanyID);
			Guid? improvedPresentationID = ParseUtils.ParseAsGuid(rawPresentationID);
			string improvedScreenID = rawScreenID as string ?? rawScreenID?.ToString();
			string improvedName = rawName as string ?? rawName?.ToString();
			Guid? improvedRefNoteID = ParseUtils.ParseAsGuid(rawRefNoteID);

			var errorDetails = new StringBuilder();
			errorDetails.Append($"Failed to parse \"GridDataPresentation\" record data");

			if (improvedCompanyID != null)
			{
				errorDetails.Append($" with \"CompanyID\" \"{improvedCompanyID}\"");
			}
			if (improvedPresentationID != null)
			{
				errorDetails.Append($" with \"PresentationID\" \"{improvedPresentationID}\"");
			}
			if (!Str.IsNullOrWhiteSpace(improvedScreenID))
			{
				errorDetails.Append($" with \"ScreenID\" \"{improvedScreenID}\"");
			}
			if (!Str.IsNullOrWhiteSpace(improvedName))
			{
				errorDetails.Append($" with \"Name\" \"{improvedName}\"");
			}
			if (improvedRefNoteID != null)
			{
				errorDetails.Append($" with \"RefNoteID\" \"{improvedRefNoteID}\"");
			}

			errorDetails.Append($".{Environment.NewLine}Error details: {parseAttempt.Error}");

			var parseError = new PivotMigrationException(errorDetails.ToString(), parseAttempt.Error);
			// The failure entry has no company ID. It uses RefNoteID as its note ID and the view
			// Name as its view name, and it stores the full text of the wrapping exception.
			PivotMigrationResult migrationError = PivotMigrationResult.Failure(companyID: null, noteID: improvedRefNoteID, 
				graphViewName: improvedName, errorDetails: parseError.ToString());
			
			migrationResult.AddMigrationResult(migrationError);

			return parseError;
		}

		private static ResultOrError<List<object[]>> GetGridDataPresentationRawData(
			PointDbmsBase point, CompanyHeader company, List<CompanyHeader> allCompanies)
		{
			// A missing table, missing columns and query errors all come back as error results,
			// never as thrown exceptions.
			TableHeader gridDataPresentationTable = point.Schema.GetTable("GridDataPresentation");
			if (gridDataPresentationTable == null)
			{
				return new PivotMigrationException($"The \"GridDataPresentation\" was not found in the database schema.");
			}

			YaqlTableQuery gridDataPresentationDataQuery = CreateGridDataPresentationDataQuery(company, allCompanies);
			List<TableColumn> queryColumnsDb = _gridPresentationDataColumns
				.Select(columnName => gridDataPresentationTable.getColumnByName(columnName))
				.Where(column => column != null)
				.ToList(initialCapacity: _gridPresentationDataColumns.Length);
			
			// Columns that were not found were filtered out above, so a count below 13 means at
			// least one is missing. Their names are listed, matched ignoring case.
			if (queryColumnsDb.Count != _gridPresentationDataColumns.Length)
			{
				string missingColumns = Str.Join(
					_gridPresentationDataColumns.Where(columnName => 
						!queryColumnsDb.Any(c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase))), ", ");
				
				return new PivotMigrationException(
					$"The following columns of the \"GridDataPresentation\" table were not found in the database schema: {missingColumns}");
			}

			try
			{
				// Materialising with ToList inside the try means errors raised while rows are read
				// are also turned into an error result.
				List<object[]> rawGridDataPresentationsData = point
					.selectTable(gridDataPresentationDataQuery, queryColumnsDb, null)
					.ToList();

				return rawGridDataPresentationsData;
			}
			catch (Exception e)
			{
				return new PivotMigrationException($"An error happened during the retrieval of data from \"GridDataPresentation\" table", e);
			}
		}

		private static YaqlTableQuery CreateGridDataPresentationDataQuery(CompanyHeader company, List<CompanyHeader> allCompanies)
		{
			YaqlSchemaTable gridDataPresentationTable = Yaql.schemaTable("GridDataPresentation");
			YaqlTableQuery query = new YaqlTableQuery(gridDataPresentationTable)
				.AddColumns(gridDataPresentationTable, _gridPresentationDataColumns)
				.AddWhereConditionOnGridDataPresentation(gridDataPresentationTable, company, allCompanies);

			return query;
		}

		private static YaqlTableQuery AddWhereConditionOnGridDataPresentation(this YaqlTableQuery query,
			YaqlSchemaTable gridDataPresentationTable, CompanyHeader company, List<CompanyHeader> allCompanies)
		{
			// Three conditions are joined by Yaql.and: the company condition built from company.Id
			// against all companies, Type equal to the pivot value, and GraphViewName equal to
			// GiResultsViewName. Assigning Condition replaces any condition set earlier.
			YaqlConditionCompanyMask companyIdCondition = Yaql.companyIdEq(
				company.Id, allCompanies, useEmptyMaskAsIs: false,
				gridDataPresentationTable.Name);
			YaqlCondition typeCondition = Yaql.eq(
				Yaql.column("Type", gridDataPresentationTable.Name),
				PivotTablePreferences.Values.GridPresentationType_Pivot_PascalCase);
			YaqlCondition yqlCondition = Yaql.eq(
				Yaql.column("GraphViewName", gridDataPresentationTable.Name),
				PivotTablePreferences.Values.GiResultsViewName);

			query.Condition = Yaql.and(companyIdCondition, typeCondition, yqlCondition);

			return query;
		}
	}
}
