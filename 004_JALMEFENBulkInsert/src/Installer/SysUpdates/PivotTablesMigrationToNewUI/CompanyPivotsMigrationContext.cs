/*
 * Holds everything the pivot migration of one company needs: the point, logger, observer, users by
 * username, the company with all companies, its screen preferences, and the pivot views that
 * already exist. Create first maps the existing views to pivot NoteIDs and returns an error if
 * several views point at the same pivot. Only then does it build the instance. The constructor
 * groups those views by screen ID, ignoring case, into ScreenPivotViews26r2Context objects.
 * GetExistingScreenViews26r2Context hands those out and creates and caches an empty context for
 * any screen without views.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

using JALMEFEN.Common;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

#nullable enable

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI;

internal class CompanyPivotsMigrationContext
{
    /// <summary>
    /// Keyed case-insensitively, so "SO301000" and "so301000" share one context.
    /// </summary>
    private readonly Dictionary<string, ScreenPivotViews26r2Context> _existingViews26r2InfosPerScreen;

    public PointDbmsBase Point { get; }
    public MigrationErrorLogger Logger { get; }
    public IExecutionObserver EventsObserver { get; }
    public IReadOnlyDictionary<string, List<UserData>> AllUsersByUsername { get; }

    public CompanyHeader Company { get; }
    public IReadOnlyList<CompanyHeader> AllCompanies { get; }
    public CompanyScreenPreferences? CompanyScreenPreferences { get; }
    public IReadOnlyDictionary<Guid, GridDataPresentationData> ExistingPivotViewsIn26r2ByPivotNoteID { get; }

    private CompanyPivotsMigrationContext(PointDbmsBase point,
                                          MigrationErrorLogger logger,
                                          IExecutionObserver eventsObserver,
                                          IReadOnlyDictionary<string, List<UserData>> allUsersByUsername,
                                          CompanyHeader company,
                                          IReadOnlyList<CompanyHeader> allCompanies,
                                          CompanyScreenPreferences? companyScreenPreferences,
                                          IReadOnlyDictionary<Guid, GridDataPresentationData>? existingPivotViews26r2)
    {
        Point = point.CheckIfNull(nameof(point));
        Logger = logger.CheckIfNull(nameof(logger));
        EventsObserver = eventsObserver.CheckIfNull(nameof(eventsObserver));
        AllUsersByUsername = allUsersByUsername.CheckIfNull(nameof(allUsersByUsername));
        Company = company.CheckIfNull(nameof(company));
        AllCompanies = allCompanies.CheckIfNull(nameof(allCompanies));
        CompanyScreenPreferences = companyScreenPreferences;

        // A null map becomes an empty one, so the property is never null.
        ExistingPivotViewsIn26r2ByPivotNoteID = existingPivotViews26r2 ?? ImmutableDictionary<Guid, GridDataPresentationData>.Empty;

        if (ExistingPivotViewsIn26r2ByPivotNoteID.Count > 0)
        {
            // All public properties are assigned before this runs, so each screen context receives
            // a fully populated this.
            _existingViews26r2InfosPerScreen =
                ExistingPivotViewsIn26r2ByPivotNoteID.Values
                    .GroupBy(view => view.ScreenID, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key,
                                  group => new ScreenPivotViews26r2Context(this, group.Key, group),
                                  StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            _existingViews26r2InfosPerScreen = new Dictionary<string, ScreenPivotViews26r2Context>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Builds the context only if the view map can be built without duplicates; otherwise it
    /// returns that error instead.
    /// </summary>
    public static ResultOrError<CompanyPivotsMigrationContext> Create(
        PointDbmsBase point,
        MigrationErrorLogger logger,
        IExecutionObserver eventsObserver,
        IReadOnlyDictionary<string, List<UserData>> allUsersByUsername,
        CompanyHeader company,
        IReadOnlyList<CompanyHeader> allCompanies,
        CompanyScreenPreferences? companyScreenPreferences,
        IReadOnlyCollection<GridDataPresentationData>? existingPivotViews26r2,
        IReadOnlyCollection<PivotTableWithFilterData>? allPivotsWithFiltersData)
    {
        ResultOrError<IReadOnlyDictionary<Guid, GridDataPresentationData>> result = GetPivotViews26r2ByPivotNoteID(
            company,
            existingPivotViews26r2,
            allPivotsWithFiltersData);

        if (result.IsError)
        {
            return result.Error;
        }

        return new CompanyPivotsMigrationContext(
            point,
            logger,
            eventsObserver,
            allUsersByUsername,
            company,
            allCompanies,
            companyScreenPreferences,
            result.Value);
    }

    private static ResultOrError<IReadOnlyDictionary<Guid, GridDataPresentationData>> GetPivotViews26r2ByPivotNoteID(
        CompanyHeader company,
        IReadOnlyCollection<GridDataPresentationData>? existingPivotViews26r2,
        IReadOnlyCollection<PivotTableWithFilterData>? allPivotsWithFiltersData)
    {
        // `is not > 0` is also true for null, so a missing or empty collection on either side
        // yields an empty map.
        if (existingPivotViews26r2?.Count is not > 0 || allPivotsWithFiltersData?.Count is not > 0)
        {
            return ImmutableDictionary<Guid, GridDataPresentationData>.Empty;
        }

        // All pivot note IDs that might exist in 26r2
        HashSet<Guid> allPivotsNoteIDs = allPivotsWithFiltersData.Select(pf => pf.PivotTable.NoteID).ToHashSetSolbenor();

        Dictionary<Guid, GridDataPresentationData> existingViewsByPivotNoteID = new();
        HashSet<GridDataPresentationData>? duplicatePivotNoteIDs = null;

        // Views whose RefNoteID matches none of the pivots are left out of the map.
        foreach (GridDataPresentationData view in existingPivotViews26r2)
        {
            if (allPivotsNoteIDs.Contains(view.RefNoteID))
            {
                // On a duplicate, the first view stays in the map, and both it and the new view go
                // into the set. A set keeps the first view once, even when it is matched a third
                // time.
                if (existingViewsByPivotNoteID.TryGetValue(view.RefNoteID, out var oldView))
                {
                    (duplicatePivotNoteIDs ??= new HashSet<GridDataPresentationData>()).Add(oldView);
                    duplicatePivotNoteIDs.Add(view);
                }
                else
                {
                    existingViewsByPivotNoteID.Add(view.RefNoteID, view);
                }
            }
        }

        // Example: views "A" and "B" both referencing one pivot produce a line saying the pivot
        // has "2" duplicate pivot views with names "A", "B".
        if (duplicatePivotNoteIDs?.Count > 0)
        {
            var duplicatedPivotsInfos = duplicatePivotNoteIDs.GroupBy(viewInfo => viewInfo.RefNoteID);

            var errorMessageBuilder = new StringBuilder("There are multiple pivot views in the \"GridDataPresentation\" DB table referencing same pivot tables:");

            foreach (var duplicatedPivotInfo in duplicatedPivotsInfos)
            {
                Guid pivotNoteID = duplicatedPivotInfo.Key;
                string viewsNames = string.Join(", ", duplicatedPivotInfo.Select(v => $"\"{v.Name}\""));

                errorMessageBuilder = errorMessageBuilder
                    .AppendLine()
                    .Append($"Pivot table with NoteID: \"{pivotNoteID}\" has \"{duplicatedPivotInfo.Count()}\" " +
                            $"duplicate pivot views with names: " +
                            $"{viewsNames}");
            }

            // The cast to Exception selects the error form of ResultOrError rather than a value.
            return (Exception)new PivotMigrationException(errorMessageBuilder.ToString());
        }

        return existingViewsByPivotNoteID;
    }

    /// <summary>
    /// Looks up the screen ID ignoring case. A screen without views gets an empty context that is
    /// cached, so later calls return that same instance.
    /// </summary>
    public ScreenPivotViews26r2Context GetExistingScreenViews26r2Context(string screenID)
    {
        if (_existingViews26r2InfosPerScreen.TryGetValue(screenID, out var context))
        {
            return context;
        }

        var newContext = new ScreenPivotViews26r2Context(this, screenID, Array.Empty<GridDataPresentationData>());
        _existingViews26r2InfosPerScreen.Add(screenID, newContext);

        return newContext;
    }
}
