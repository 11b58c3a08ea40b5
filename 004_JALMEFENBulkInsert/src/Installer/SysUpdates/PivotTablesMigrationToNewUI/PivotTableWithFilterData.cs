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
        /// The filter's name takes priority over the pivot table's own name when a filter is
        /// attached.
        /// </summary>
        public string PivotName => Filter?.FilterName ?? PivotTable.Name;
        public PivotTableIdentifier Identifier => PivotTable.Identifier;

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

        /// <summary>
        /// Reads one joined PivotTable/FilterHeader row. Columns 0-7 are the pivot table and
        /// columns 8-13 are the filter header, and column 0 (CompanyID) is shared by both. Parse
        /// failures are returned as errors, not thrown.
        /// </summary>
        public static ResultOrError<PivotTableWithFilterData> Parse(
            object[] row,
            AllFiltersWithActiveConditionsSet allFiltersWithActiveConditions)
        {
            const int ExpectedTotalColumnCount = 14;

            // Extra columns past the 14th are allowed and ignored. Only a short or null row is
            // rejected.
            if (row is null || row.Length < ExpectedTotalColumnCount)
            {
                return new PivotMigrationException($"A record with data from \"PivotTable\" and \"FilterHeader\" tables has an unexpected format." +
                    $" Expected at least {ExpectedTotalColumnCount} columns, but got {(row?.Length ?? 0)} columns from the DB.");
            }

            var pivotTableResult = PivotTableData.Parse(
                companyID: row[0],
                pivotTableID: row[1],
                shareID: row[2],
                userName: row[3],
                name: row[4],
                description: row[5],
                screenID: row[6],
                parameters: row[7]);
            if (pivotTableResult.IsError)
            {
                return pivotTableResult.Error;
            }

            object filterHeaderID = row[8];
            // A null FilterHeaderID means the joined filter is absent, so the result has no filter
            // and FilterHasActiveConditions is false.
            if (filterHeaderID is null)
            {
                return new PivotTableWithFilterData(pivotTableResult.Value);
            }

            var filterResult = FilterHeaderData.Parse(
                companyID: row[0],
                filterHeaderID: filterHeaderID,
                filterID: row[9],
                createdByID: row[10],
                name: row[11],
                screenID: row[12],
                description: row[13]);
            if (filterResult.IsError)
            {
                return filterResult.Error;
            }

            // Conditions are looked up by the (CompanyID, FilterID) pair, not by FilterHeaderID.
            bool filterHasConditions = allFiltersWithActiveConditions.Contains(filterResult.Value);
            return new PivotTableWithFilterData(pivotTableResult.Value, filterResult.Value, filterHasConditions);
        }
    }
}
