/*
 * Reads the company and filter IDs of filters that have at least one FilterRow record with IsUsed
 * set to true, for the pivot table migration. GetFiltersWithActiveFilterConditions drives the
 * flow. GetFilterRowsRawData checks the schema and runs the query built by
 * CreateFilterRowDataQuery. ParseRawFilterRowsData then turns each raw row into a FilterRowData
 * through ParseFilterRowRecord. Failures travel as ResultOrError values rather than thrown
 * exceptions. The only shared state is the read-only column list, whose order fixes the position
 * of each value in a returned row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	internal static class FilterRowDataRepository
	{
		/// <summary>
		/// These are the selected column names, and their order is the order of values in each
		/// returned row. ParseFilterRowRecord therefore reads index 0 as CompanyID and index 1 as
		/// FilterID. Any name added here also becomes required by the schema check in
		/// GetFilterRowsRawData.
		/// </summary>
		private static readonly string[] _filterRowDataColumns = new[]
		{
			"CompanyID",
			"FilterID"
		};

		/// <summary>
		/// Retrieves all the <see cref="JALMEFEN.Data.FilterRow">filters with their active filter conditions</see>
		/// </summary>
		public static AllFiltersWithActiveConditionsSet GetFiltersWithActiveFilterConditions(PointDbmsBase point, IExecutionObserver observer)
		{
			ResultOrError<List<object[]>> resultOrErrorRawFilterRowsData = GetFilterRowsRawData(point);
			// A missing table, a missing column or a query that throws gives an empty set instead
			// of an exception. The observer is warned only when ReportErrors is on.
			if (resultOrErrorRawFilterRowsData.IsError)
			{
				// No need to process further - we do not have the filter row data
				if (PivotTablesMigrationUpgradeStep.ReportErrors)
				{
					observer.Warning(resultOrErrorRawFilterRowsData.Error);
				}
				return AllFiltersWithActiveConditionsSet.Empty;
			}

			IReadOnlyCollection<FilterRowData> filterRowsWithActiveConditions =
				ParseRawFilterRowsData(resultOrErrorRawFilterRowsData.Value, observer);
			// This branch is also taken when every row failed to parse, so the caller gets Empty
			// rather than a set built from nothing.
			if (filterRowsWithActiveConditions.Count <= 0)
			{
				return AllFiltersWithActiveConditionsSet.Empty;
			}

			return new AllFiltersWithActiveConditionsSet(filterRowsWithActiveConditions);
		}

		private static IReadOnlyCollection<FilterRowData> ParseRawFilterRowsData(List<object[]> rawRawFilterRowsData, IExecutionObserver observer)
		{
			if (rawRawFilterRowsData.Count == 0)
			{
				return Array.Empty<FilterRowData>();
			}

			var result = new List<FilterRowData>(rawRawFilterRowsData.Count);
			// A row that fails to parse is never added. ReportErrors only decides whether the
			// observer hears about it, so the result can be shorter than the input.
			foreach (object[] row in rawRawFilterRowsData) 
			{
				ResultOrError<FilterRowData> parseAttempt = ParseFilterRowRecord(row);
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
					result.Add(parseAttempt.Value);
				}
			}

			return result;
		}

		private static ResultOrError<FilterRowData> ParseFilterRowRecord(object[] row)
		{
			PivotMigrationException ProcessRowInInconsistentFormat() 
			{
				string errorDetailsOnRecordInInconsistentFormat =
					$"A record from the \"FilterRow\" table has an unexpected format. " +
					$"Expected at least {_filterRowDataColumns.Length} columns, but got {(row?.Length ?? 0)}. " +
					$"The data in the database have a data consistency issue";

				return new PivotMigrationException(errorDetailsOnRecordInInconsistentFormat);
			}

			// A null row, or one with fewer than two values, is rejected before any value is read;
			// extra values beyond the first two are ignored. The cast relies on the exception
			// converting into an error result.
			if (row == null || row.Length < _filterRowDataColumns.Length)
			{
				return (PivotMigrationException)ProcessRowInInconsistentFormat();
			}

			object rawCompanyID = ParseUtils.SafelyReadAt(row, 0);
			object rawFilterID = ParseUtils.SafelyReadAt(row, 1);

			ResultOrError<FilterRowData> parseAttempt = FilterRowData.Parse(rawCompanyID, rawFilterID);
			if (parseAttempt.IsSuccess)
			{
				return parseAttempt;
			}

			// When parsing fails, each ID is parsed again on its own so the message can name
			// whichever one is still readable. For example, a valid CompanyID 2 with a bad
			// FilterID gives: Failed to parse data from the "FilterRow" table with "CompanyID"
			// "2", followed by the inner error on a new line.
			int? improvedCompanyID = ParseUtils.ParseAsInt(rawCompanyID);
			Guid? improvedFilterID = ParseUtils.ParseAsGuid(rawFilterID);

			var errorDetails = new StringBuilder();
			errorDetails.Append($"Failed to parse data from the \"FilterRow\" table");

			if (improvedCompanyID != null)
			{
				errorDetails.Append($" with \"CompanyID\" \"{improvedCompanyID}\"");
			}
			if (improvedFilterID != null)
			{
				errorDetails.Append($" with \"FilterID\" \"{improvedFilterID}\"");
			}

			errorDetails.Append($".{Environment.NewLine}Error details: {parseAttempt.Error}");

			return new PivotMigrationException(errorDetails.ToString(), parseAttempt.Error);
		}

		private static ResultOrError<List<object[]>> GetFilterRowsRawData(PointDbmsBase point)
		{
			TableHeader filterRowTable = point.Schema.GetTable("FilterRow");
			if (filterRowTable == null)
			{
				return new PivotMigrationException($"The \"FilterRow\" table was not found in the database schema.");
			}

			YaqlTableQuery filterRowDataQuery = CreateFilterRowDataQuery();
			List<TableColumn> queryColumnsDb = _filterRowDataColumns
				.Select(columnName => filterRowTable.getColumnByName(columnName))
				.Where(column => column != null)
				.ToList(initialCapacity: _filterRowDataColumns.Length);
			
			// Lookups that found no column were dropped above, so a shorter list means at least
			// one name is missing. The message lists those names, matched ignoring case.
			if (queryColumnsDb.Count != _filterRowDataColumns.Length)
			{
				string missingColumns = Str.Join(
					_filterRowDataColumns.Where(columnName => 
						!queryColumnsDb.Any(c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase))), ", ");
				
				return new PivotMigrationException(
					$"The following columns of the \"FilterRow\" table were not found in the database schema: {missingColumns}");
			}

			try
			{
				// ToList runs inside the try, so errors raised while the rows are read, and not
				// only when the query starts, become an error result.
				List<object[]> rawFilterRowsData = point
					.selectTable(filterRowDataQuery, queryColumnsDb, null)
					.ToList();

				return rawFilterRowsData;
			}
			catch (Exception e)
			{
				return new PivotMigrationException($"An error happened during the retrieval of data from \"FilterRow\" table", e);
			}
		}

		private static YaqlTableQuery CreateFilterRowDataQuery()
		{
			YaqlSchemaTable filterRowTable = Yaql.schemaTable("FilterRow");
			// Grouping by every selected column makes each CompanyID and FilterID pair come back
			// once, even when a filter has several active conditions.
			YaqlTableQuery query = new YaqlTableQuery(filterRowTable)
				.AddColumns(filterRowTable, _filterRowDataColumns)
				.AddWhereConditionOnActiveFilterConditions(filterRowTable)
				.AddGroupByClauseForAllColumnsInSelect();

			return query;
		}

		private static YaqlTableQuery AddWhereConditionOnActiveFilterConditions(this YaqlTableQuery query, YaqlSchemaTable filterRowTable) 
		{
			// Only rows whose IsUsed column equals true are kept. Assigning Condition replaces any
			// condition already set on the query.
			YaqlCondition condition = Yaql.eq(
				Yaql.column("IsUsed", filterRowTable.Name), true);
			query.Condition = condition;

			return query;
		}

		private static YaqlTableQuery AddGroupByClauseForAllColumnsInSelect(this YaqlTableQuery query)
		{
			// This groups by the scalars of the columns already added, so it must run after
			// AddColumns in the chain.
			IEnumerable<YaqlScalar> columnsToGroupBy = query.Columns.Select(col => col.Scalar);
			query.GroupBy.AddRange(columnsToGroupBy);

			return query;
		}
	}
}
