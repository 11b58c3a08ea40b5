/*
 * Orders a point's companies so that each parent comes before its children, and walks the chain of
 * ancestors above a given company. GetOrderedCompanies reads the companies from the point and
 * passes them to TopologicalSort. TopologicalSort repeatedly pulls matching companies out of that
 * list through GetCompaniesByConditionWithExclusionFromOriginalList, one hierarchy level at a
 * time. Whatever is still left in the list at the end is appended unsorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.Common;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI;

internal static class CompanyDataProvider
{
    /// <summary>
    /// Yields ancestors lazily, nearest first, by following ParentId through the list. Example:
    /// A→B→C with C a root yields B, then C. It stops when a parent id is not found or a company
    /// repeats. The starting company is never added to visited, so for A→B→A the result is B, A.
    /// </summary>
    public static IEnumerable<CompanyHeader> GetParentCompaniesList(this CompanyHeader company,
                                                                    List<CompanyHeader> companies)
    {
        int? currentParentId = company.CheckIfNull(nameof(company)).ParentId;
        var visited = new HashSet<int>();

        while (currentParentId.HasValue)
        {
            var parent = companies.FirstOrDefault(c => c.Id == currentParentId);

            if (parent != null && visited.Add(parent.Id))
            {
                yield return parent;
                currentParentId = parent.ParentId;
            }
            else
            {
                break;
            }
        }
    }

    public static List<CompanyHeader> GetOrderedCompanies(PointDbmsBase point, IExecutionObserver observer)
    {
        List<CompanyHeader> companiesFromDB = point.CheckIfNull(nameof(point)).getCompanies(true);

        // A null or empty result from the point is returned as is and is not sorted.
        if (companiesFromDB.IsNullOrEmpty())
        {
            return companiesFromDB;
        }

        // TopologicalSort removes entries from the list it is given as it places them.
        return TopologicalSort(companiesFromDB.ToList(companiesFromDB.Count), observer);
    }

    /// <summary>
    /// Builds the order level by level: first the roots sorted by Id, then the children of the
    /// previous level sorted by ParentId and then Id. Example: roots 3 and 1, 4 under 1, 5 under 3,
    /// and 7 under a missing 9 give 1, 3, 4, 5, 7. Company 7 is never reached, so it is appended
    /// last.
    /// </summary>
    private static List<CompanyHeader> TopologicalSort(List<CompanyHeader> companies, IExecutionObserver observer)
    {
        if (companies.Count <= 1)
        {
            return companies;
        }

        List<CompanyHeader> companiesToAdd = GetCompaniesByConditionWithExclusionFromOriginalList(companies, 
                                                                                                 c => c.ParentId is null);

        // With no roots nothing can be placed, so the list is returned in its original order and
        // no warning is raised.
        if (companiesToAdd.Count == 0)
        {
            return companies; // No direct descendants found => Cycle detected in companies hierarchy
        }

        if (companiesToAdd.Count > 1)
        {
            companiesToAdd.Sort((cX, cY) => cX.Id.CompareTo(cY.Id));
        }

        List<CompanyHeader> sortedCompanies = new(companies.Count);

        while (companiesToAdd.Count > 0)
        {
            sortedCompanies.AddRange(companiesToAdd);

            // Only direct children of the level just added qualify for the next pass, so each
            // company is placed exactly one level below its parent.
            List<int> processedParentIDs = companiesToAdd.Select(c => c.Id).ToList(companiesToAdd.Count);

            companiesToAdd = GetCompaniesByConditionWithExclusionFromOriginalList(companies,
                                                                                c => c.ParentId.HasValue &&
                                                                                        processedParentIDs
                                                                                        .Contains(c.ParentId.Value));
            if (companiesToAdd.Count > 1)
            {
                companiesToAdd.Sort((cX, cY) =>
                {
                    int compRes = cX.ParentId!.Value.CompareTo(cY.ParentId!.Value);

                    return compRes != 0 ? compRes : cX.Id.CompareTo(cY.Id);
                });
            }
        }

        if (companies.Count > 0) // If list is not empty => we have cycles in our hierarchy
        {
            //We should print error message only for 26r2 migration of company pivots
            if (PivotTablesMigrationUpgradeStep.ReportErrors)
            {
                string companiesIDs = string.Join(", ", companies.Select(c => c.Id));
                var exception = new PivotMigrationException(
                                    $"Companies \"{companiesIDs}\" were not sorted due to missing parents " +
                                    $"or cycles in the hierarchy. These companies will be processed last.");

                observer.Warning(exception);
            }

            // Companies are not sorted here, but we still migrate them,
            // so that at least one company would migrate their pivots successfully.
            sortedCompanies.AddRange(companies);
        }

        return sortedCompanies;
    }

    /// <summary>
    /// Moves matching companies out of the list into a new one, so a company is returned by one
    /// call at most. The result comes out in reverse input order, which is why callers sort it.
    /// </summary>
    private static List<CompanyHeader> GetCompaniesByConditionWithExclusionFromOriginalList(List<CompanyHeader> companies,
                                                                                          Predicate<CompanyHeader> condition)
    {
        List<CompanyHeader> filteredCompanies = new(4); // we rarely would have 5-10 companies directly inherits from one of them

        // Going backwards means RemoveAt only shifts elements that have already been checked.
        for (int i = companies.Count - 1; i >= 0; i--) // we remove companies from the original list after filtering.
                                                       // We start from the end, because it's easier to remove elements starting from the end of the list.
        {
            CompanyHeader company = companies[i];
            if (condition(company))
            {
                filteredCompanies.Add(company);
                companies.RemoveAt(i);
            }
        }
        return filteredCompanies;
    }
}
