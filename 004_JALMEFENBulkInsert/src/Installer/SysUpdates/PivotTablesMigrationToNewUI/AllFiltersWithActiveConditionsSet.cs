/*
 * Holds the (CompanyID, FilterID) pairs of every filter that has conditions, so that row parsing
 * can ask whether a joined filter has active conditions. The constructor projects the input rows
 * into a hash set. Every Contains overload builds the same pair from a row, a header or raw
 * values, and then hands it to the in-tuple overload, which does the set lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JALMEFEN.Common;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
    /// <summary>
    /// A set containing all filters that have conditions/rules.
    /// </summary>
    internal class AllFiltersWithActiveConditionsSet
    {
        private readonly HashSet<(int companyID, Guid filterID)> _filtersWithConditions;

        public int Count => _filtersWithConditions.Count;

        public AllFiltersWithActiveConditionsSet(IEnumerable<FilterRowData>? filtersWithIDs)
        {
            // A null input gives an empty set rather than a null field, so Count and Contains
            // still work. Duplicate pairs collapse into one entry, so Count counts distinct
            // filters, not rows.
            _filtersWithConditions = filtersWithIDs?
                .Select(f => (f.CompanyID, f.FilterID))
                .ToHashSetAcu()
                ?? [];
        }

        public static AllFiltersWithActiveConditionsSet Empty { get; } = new([]);

        public bool Contains(FilterRowData filterRowData)
        {
            (int, Guid) filterBasicData = (filterRowData.CompanyID, filterRowData.FilterID);
            return Contains(in filterBasicData);
        }

        public bool Contains(FilterHeaderData? filterData)
        {
            // A null header, as for a pivot table with no joined filter, counts as not found
            // instead of throwing.
            if (filterData is not null)
            {
                (int, Guid) filterBasicData = (filterData.CompanyID, filterData.FilterID);
                return Contains(in filterBasicData);
            }
                
            return false;
        }

        public bool Contains(int companyID, Guid filterID)
        {
            (int, Guid) filterBasicData = (companyID, filterID);
            return Contains(in filterBasicData);
        }

        public bool Contains(in (int companyID, Guid filterID) filterRowData)
        {
            return _filtersWithConditions.Contains(filterRowData);
        }
    }
}
