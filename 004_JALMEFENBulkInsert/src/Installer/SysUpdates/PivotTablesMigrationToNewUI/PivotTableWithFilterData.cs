/*
 * Builds a pivot table record from one database row that joins the pivot table and filter header
 * tables, optionally together with its filter header. It also marks whether that filter has active
 * conditions. Parse first checks the row width and parses columns 0–7 as the pivot table. If
 * column 8 is null it stops with no filter; otherwise it parses columns 8–13 as the filter header
 * and looks the filter up in the given set. A parse failure is returned as an error result rather
 * than thrown.
 */
using System;
using System.Linq;

using JALMEFEN.Common;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
    /// <summary>
    /// A pivot table + its filter header data +
    /// whether the filter has active conditions or not.
    /// Contains all the data that is needed to create a PivotTable26r2 entity.
    /// </summary>
    internal class PivotTableWithFilterData
    {
        public PivotTableData PivotTable { get; }
        public FilterHeaderData? Filter { get; }
        public bool FilterHasActiveConditions { get; }

        /// <summary>
        /// The display name prefers the filter's name. It falls back to the pivot table's own name
        /// when there is no filter or the filter's name is null.
        /// </summary>
        public string PivotName => Filter?.FilterName ?? PivotTable.Name;
        public PivotTableIdentifier Identifier => PivotTable.Identifier;

        /// <summary>
        /// A pivot table without a filter always gets FilterHasActiveConditions set to false.
        /// </summary>
        public PivotTableWithFilterData(PivotTableData pivotTable)
            : this(pivotTable, null, false)
        {
        }

        public PivotTableWithFilterData(
            PivotTableData pivotTable,
            FilterHeaderData? filter,
            bool filterHasActiveConditions)
        {
            PivotTable = pivotTable.CheckIfNull(nameof(pivotTable));
            Filter = filter;
            FilterHasActiveConditions = filterHasActiveConditions;
        }

        public static ResultOrError<PivotTableWithFilterData> Parse(
            object[] row,
            AllFiltersWithActiveConditionsSet allFiltersWithActiveConditions)
        {
            // The row needs 8 pivot table columns (indexes 0–7) and 6 filter header columns
            // (indexes 8–13). Any columns beyond index 13 are ignored.
            const int ExpectedTotalColumnCount = 14;

            if (row is null || row.Length < ExpectedTotalColumnCount)
            {
                // A null row is reported as having 0 columns. The exception is returned as the
                // error result, not thrown.
                return new PivotMigrationException($"A record with data from \"PivotTable\" and \"FilterHeader\" tables has an unexpected format." +
                    $" Expected at least {ExpectedTotalColumnCount} columns, but got {(row?.Length ?? 0)} columns from the DB.");
            }

            // Column 5 is the pivot table's own filter reference and is parsed as part of the
            // pivot. Column 8 below comes from the joined filter header.
            var pivotTableResult = PivotTableData.Parse(
                companyIdObj: row[0],
                pivotTableIdObj: row[1],
                nameObj: row[2],
                noteIdObj: row[3],
                screenIdObj: row[4],
                filterIdObj: row[5],
                createdByIdObj: row[6],
                companyMaskObj: row[7]);
            if (pivotTableResult.IsError)
            {
                return pivotTableResult.Error;
            }

            object filterID = row[8];
            // A null FilterID means the joined filter is absent, so the result has no filter and
            // FilterHasActiveConditions is false.
            if (filterID is null)
            {
                return new PivotTableWithFilterData(pivotTableResult.Value);
            }

            // Column 0 is reused as the filter's company, so the filter is taken to belong to the
            // same company as the pivot table.
            var filterResult = FilterHeaderData.Parse(
                companyIdObj: row[0],
                filterIdObj: filterID,
                refNoteIdObj: row[9],
                filterNameObj: row[10],
                userNameObj: row[11],
                isDefaultObj: row[12],
                isSharedObj: row[13]);
            if (filterResult.IsError)
            {
                return filterResult.Error;
            }

            // Conditions are looked up by the (CompanyID, FilterID) pair.
            bool filterHasConditions = allFiltersWithActiveConditions.Contains(filterResult.Value);
            return new PivotTableWithFilterData(pivotTableResult.Value, filterResult.Value, filterHasConditions);
        }
    }
}
