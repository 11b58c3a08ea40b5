/*
 * Loads the pivot table rows visible to a company, each left-joined with its matching filter
 * header rows, and parses each row into a pivot-with-filter record.
 * GetAllPivotTablesWithFilterData first checks the schema and runs a single query built by
 * CreatePivotTablesDataQuery. ParseRawPivotWithFiltersData then parses the rows one at a time,
 * keeping successes and recording each failure in a shared migration result rather than stopping.
 * Errors are returned as values instead of thrown, and warnings reach the observer only when
 * PivotTablesMigrationUpgradeStep.ReportErrors is set.
 */
using JALMEFEN.Common;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	internal static class PivotTablesDataRepository
	{
		/// <summary>
		/// There are three result shapes: (null, null) when the data could not be read, an empty
		/// array with a null migration result when there are no rows, and otherwise the parsed list
		/// plus a migration result holding the per-row failures.
		/// </summary>
		public static PivotTableRetrievalResult GetAllPivotTablesWithFilterData(PointDbmsBase point,
			CompanyHeader company, List<CompanyHeader> allCompanies, AllFiltersWithActiveConditionsSet allFiltersWithActiveConditions, IExecutionObserver observer)
		{
			var maybeRawData = GetPivotTablesRawData(point, company, allCompanies);
			if (maybeRawData.IsError)
			{
				if (PivotTablesMigrationUpgradeStep.ReportErrors)
				{
					observer.Warning(maybeRawData.Error);
				}
				return new PivotTableRetrievalResult(null, null);
			}

			if (maybeRawData.Value.Count == 0)
			{
				return new PivotTableRetrievalResult(Array.Empty<PivotTableWithFilterData>(), null);
			}

			// The migration result starts empty and is filled by the parser, one failure entry per
			// row that could not be parsed.
			var migrationResult = new MultiplePivotsMigrationResult(null);
			var data = ParseRawPivotWithFiltersData(maybeRawData.Value, migrationResult, allFiltersWithActiveConditions, observer);
			return new PivotTableRetrievalResult(data, migrationResult);
		}

		private static List<PivotTableWithFilterData> ParseRawPivotWithFiltersData(List<object[]> rawPivotTablesAndFiltersData,
			MultiplePivotsMigrationResult migrationResult, AllFiltersWithActiveConditionsSet allFiltersWithActiveConditions, IExecutionObserver observer)
		{
			var result = new List<PivotTableWithFilterData>(rawPivotTablesAndFiltersData.Count);

			foreach (var pivotRawData in rawPivotTablesAndFiltersData)
			{
				var maybePivotWithFilterData = PivotTableWithFilterData.Parse(pivotRawData, allFiltersWithActiveConditions);

				if (maybePivotWithFilterData.IsSuccess)
				{
					result.Add(maybePivotWithFilterData.Value);
				}
				else
				{
					// A failed row is re-read column by column with safe reads, so a short or
					// malformed row still reports whatever identifiers it has; indexes 0 to 4
					// follow the order of _pivotTableColumnNames.
					int? companyID = ParseUtils.ParseAsInt(ParseUtils.SafelyReadAt(pivotRawData, 0));
					int? pivotID = ParseUtils.ParseAsInt(ParseUtils.SafelyReadAt(pivotRawData, 1));
					object rawName = ParseUtils.SafelyReadAt(pivotRawData, 2);
					string name = rawName as string ?? rawName?.ToString();
					Guid? noteID = ParseUtils.ParseAsGuid(ParseUtils.SafelyReadAt(pivotRawData, 3));
					object rawScreenID = ParseUtils.SafelyReadAt(pivotRawData, 4);
					string screenID = rawScreenID as string ?? rawScreenID?.ToString();

					// Each identifier is appended only when present; for example, a row with only
					// CompanyID 2 and ID 5 readable gives "...for a PivotTable with CompanyID 2
					// with ID 5." followed by the inner error message.
					var errorDetails = $"Failed to parse pivot table data for a PivotTable";
					if (companyID.HasValue)
						errorDetails += $" with CompanyID {companyID.Value}";
					if (pivotID.HasValue)
						errorDetails += $" with ID {pivotID.Value}";
					if (name != null)
						errorDetails += $" with Name \"{name}\"";
					if (noteID.HasValue)
						errorDetails += $" with NoteID {noteID.Value}";
					if (!screenID.IsNullOrWhiteSpace())
						errorDetails += $" with ScreenID \"{screenID}\"";
					errorDetails += "." + Environment.NewLine + "Error details: " + maybePivotWithFilterData.Error.Message;

					var error = new PivotMigrationException(errorDetails, maybePivotWithFilterData.Error);
					if (PivotTablesMigrationUpgradeStep.ReportErrors)
					{
						observer.Warning(error);
					}

					// The failure is recorded even when pivotID, noteID or name could not be read,
					// in which case they are passed as null.
					var migrationResultForSinglePivot = PivotMigrationResult.Failure(pivotID, noteID, name, error.ToString());
					migrationResult.AddMigrationResult(migrationResultForSinglePivot);
				}
			}

			return result;
		}

		#region PivotTable database query

		/// <summary>
		/// The query selects these columns in this order, followed by _filterHeaderColumnNames, so
		/// the fallback indexes used in ParseRawPivotWithFiltersData depend on this order.
		/// </summary>
		private static readonly string[] _pivotTableColumnNames = new[]
		{
			"CompanyID",
			"PivotTableID",
			"Name",
			"NoteID",
			"ScreenID",
			"FilterID",
			"CreatedByID",
			"CompanyMask",
		};

		private static readonly string[] _filterHeaderColumnNames = new[]
		{
			"FilterID",
			"RefNoteID",
			"FilterName",
			"UserName",
			"IsDefault",
			"IsShared",
		};

		private static ResultOrError<List<object[]>> GetPivotTablesRawData(PointDbmsBase point, CompanyHeader company,
			List<CompanyHeader> allCompanies)
		{
			var pivotTableDb = point.Schema.GetTable("PivotTable");
			var filterHeaderDb = point.Schema.GetTable("FilterHeader");
			if (pivotTableDb == null || filterHeaderDb == null)
			{
				return new PivotMigrationException(
					"The \"PivotTable\" or the \"FilterHeader\" table was not found in the database schema.");
			}

			var pivotTablesAndFiltersDataQuery = CreatePivotTablesDataQuery(company, allCompanies);

			int maxTableColumnsCount =
				_pivotTableColumnNames.Length + _filterHeaderColumnNames.Length;
			// Columns that the schema lacks come back null and are dropped, so a count below 14 (8
			// + 6) means something is missing; the missing names are then found by a
			// case-insensitive comparison.
			var queryColumnsDb =
				_pivotTableColumnNames.Select(columnName => pivotTableDb.getColumnByName(columnName))
					.Concat(_filterHeaderColumnNames.Select(columnName => filterHeaderDb.getColumnByName(columnName)))
					.Where(column => column != null)
					.ToList(maxTableColumnsCount);
			if (queryColumnsDb.Count != maxTableColumnsCount)
			{
				var missingColumnNames = _pivotTableColumnNames
					.Concat(_filterHeaderColumnNames)
					.Where(columnName => !queryColumnsDb.Any(column => string.Equals(column.Name, columnName, StringComparison.OrdinalIgnoreCase)))
					.Join(", ");
				return new PivotMigrationException("The following columns were not found in the database schema: " + missingColumnNames);
			}

			try
			{
				// Any exception thrown while running the query is wrapped in a
				// PivotMigrationException and returned as an error.
				return point.selectTable(pivotTablesAndFiltersDataQuery, queryColumnsDb).ToList();
			}
			catch (Exception e)
			{
				return new PivotMigrationException(
					"An error happened during the retrieval of data from \"PivotTable\" and \"FilterHeader\" tables", e);
			}
		}

		private static YaqlTableQuery CreatePivotTablesDataQuery(CompanyHeader company,
			List<CompanyHeader> allCompanies)
		{
			var pivotTable = Yaql.schemaTable("PivotTable");
			var filterHeader = Yaql.schemaTable("FilterHeader");

			return new YaqlTableQuery(pivotTable)
				.LeftJoinFilterTable(pivotTable, filterHeader, company, allCompanies)
				.AddColumns(pivotTable, _pivotTableColumnNames)
				.AddColumns(filterHeader, _filterHeaderColumnNames)
				.AddWhereConditionOnPivotTableCompanyMask(pivotTable, company, allCompanies);
		}

		/// <summary>
		/// Filter rows join on pivot NoteID = filter RefNoteID and must also meet the company
		/// condition on the filter table; the left outer join keeps pivots that have no matching
		/// filter.
		/// </summary>
		private static YaqlTableQuery LeftJoinFilterTable(this YaqlTableQuery query, YaqlSchemaTable pivotTable,
			YaqlSchemaTable filterHeader, CompanyHeader company, List<CompanyHeader> allCompanies)
		{
			var companyMaskConditionForFilter = Yaql.companyIdEq(company.Id, allCompanies, allowNulls: false, filterHeader.Name);
			var pivotAndFilterNoteIdsEqCondition = Yaql.eq(Yaql.column("NoteID", pivotTable.Name), Yaql.column("RefNoteID", filterHeader.Name));
			var leftJoinCondition = Yaql.and(companyMaskConditionForFilter, pivotAndFilterNoteIdsEqCondition);

			var leftJoin = Yaql.join(filterHeader.Name, leftJoinCondition, YaqlJoinType.LeftOuter);

			query.Joins.Add(leftJoin);
			return query;
		}

		private static YaqlTableQuery AddWhereConditionOnPivotTableCompanyMask(this YaqlTableQuery query,
			YaqlSchemaTable pivotTable, CompanyHeader company, List<CompanyHeader> allCompanies)
		{
			// This assignment replaces any earlier Condition, limiting pivot rows to the company
			// condition from Yaql.companyIdEq with nulls disallowed.
			var companyMaskCondition = Yaql.companyIdEq(company.Id, allCompanies, allowNulls: false, pivotTable.Name);
			query.Condition = companyMaskCondition;
			return query;
		}

		#endregion PivotTable database query
	}
}
