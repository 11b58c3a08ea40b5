/*
 * Holds one pivot-grid screen preferences record, built from raw database column values, and
 * reshapes its saved pivot views for migration. Parse turns raw column objects into either a
 * record or an error, and InsertNewRecord creates an empty record flagged for insert. The
 * constructor builds two indexes over the views: all views by view ID, and chart views grouped by
 * pivot identifier. RemoveViewInfo and UpdateViewInfo keep both indexes in step and record the
 * pending database operation, and GetUpdatedPreferencesJsonString serializes the current views
 * back to JSON. ScreenPreferencesData adds a required user name on top of the same behaviour.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.Common;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI;

/// <summary>
/// Preferences record without a user name; the two view indexes share the same view objects, and
/// RemoveViewInfo, UpdateViewInfo and AddViewToInternalMappings update both of them together.
/// </summary>
internal class DefaultScreenPreferencesData
{
    public int CompanyID { get; }
    public string ScreenID { get; }
    public string PreferenceKey { get; }
    public string PreferenceType { get; }
    public string? Preferences { get; }
    /// <summary>
    /// Every parsed view keyed by its PivotViewId, including non-chart views; this is the set that
    /// GetUpdatedPreferencesJsonString writes back.
    /// </summary>
    public Dictionary<Guid, ParsedPivotViewFrom25R2> ViewInfosByID { get; }
    /// <summary>
    /// Groups are keyed by the exact identifier stored on each view, so a view saved with both a
    /// table ID and a note ID sits under a different key than one saved with only the table ID; the
    /// lookup methods fall back across these forms.
    /// </summary>
    public Dictionary<PivotTableIdentifier, List<ParsedPivotViewFrom25R2>> ViewInfosByPivotIdentifier { get; }
    /// <summary>
    /// Computed once in the constructor from IsDefault; later removals or updates don't recompute
    /// it.
    /// </summary>
    public bool HasDefaultViewInNewUI { get; }

    /// <summary>
    /// Holds the enum's default value until UpdateDbOperation first sets it.
    /// </summary>
    public PivotGridViewDbOperation DbOperationForMigration { get; private set; }

    /// <summary>
    /// Preferences keeps the raw text and is not rebuilt from the views; a null view map becomes an
    /// empty one, which gives empty indexes and no default view.
    /// </summary>
    protected DefaultScreenPreferencesData(
        int companyID,
        string screenId,
        string preferenceKey,
        string preferenceType,
        string? preferences,
        Dictionary<Guid, ParsedPivotViewFrom25R2>? parsedPivotViewInfosByViewID)
    {
        CompanyID = companyID;
        ScreenID = screenId.CheckIfNullOrWhiteSpace("screenId");
        PreferenceKey = preferenceKey.CheckIfNullOrWhiteSpace("preferenceKey");
        PreferenceType = preferenceType.CheckIfNullOrWhiteSpace("preferenceType");
        Preferences = preferences.NullIfWhitespace();

        ViewInfosByID = parsedPivotViewInfosByViewID ?? new Dictionary<Guid, ParsedPivotViewFrom25R2>();

        if (ViewInfosByID.Count == 0)
        {
            ViewInfosByPivotIdentifier = new Dictionary<PivotTableIdentifier, List<ParsedPivotViewFrom25R2>>();

            HasDefaultViewInNewUI = false;
            return;
        }

        // A view counts as default only when IsDefault is true; a null IsDefault is treated as
        // false.
        HasDefaultViewInNewUI = ViewInfosByID.Values
            .Any(static viewInfo => viewInfo.IsDefault.GetValueOrDefault() == true);

        // Group together all views with pivot identifiers, where ViewType is 'Chart',
        // ignore other views, which are still stored, but won't be used in migration script.
        ViewInfosByPivotIdentifier = ViewInfosByID.Values
            .Where(static viewInfo => viewInfo is { PivotIdentifier: not null, ViewType: GridViewType.Chart })
            .GroupBy(keySelector: static viewInfo => viewInfo.PivotIdentifier!.Value)
            .ToDictionary(
                keySelector: static group => group.Key,
                elementSelector: static group => group.ToList());
    }

    /// <summary>
    /// Returns either the record with a null exception or null with the first failure found. Checks
    /// run in this order: company ID, screen ID, preference key, preference type, then the
    /// preferences JSON, so only the first problem is reported.
    /// </summary>
    public static (DefaultScreenPreferencesData?, Exception?) Parse(
        object? companyIdObj,
        object? screenIdObj,
        object? preferenceKeyObj,
        object? preferenceTypeObj,
        object? preferencesObj,
        PivotViewInfoParser pivotViewInfoParser)
    {
        int? companyId = companyIdObj.ParseAsInt();
        if (companyId == null)
        {
            return (null, new Exception("Failed to parse \"CompanyID\" value"));
        }

        // Non-string column values are converted with ToString, and null stays null.
        string? screenID = screenIdObj as string ?? screenIdObj?.ToString();
        string? preferenceKey = preferenceKeyObj as string ?? preferenceKeyObj?.ToString();
        string? preferenceType = preferenceTypeObj as string ?? preferenceTypeObj?.ToString();
        string? preferences = preferencesObj as string ?? preferencesObj?.ToString();

        if (screenID.IsNullOrWhiteSpace())
        {
            return (null, new Exception("Failed to parse \"ScreenID\" value"));
        }

        if (preferenceKey.IsNullOrWhiteSpace())
        {
            return (null, new Exception("Failed to parse \"PreferenceKey\" value"));
        }

        // Only null is rejected here, so an empty or blank preference type passes this check and
        // reaches the constructor's whitespace check inside the try block.
        if (preferenceType == null)
        {
            return (null, new Exception("Failed to parse \"PreferenceType\" value"));
        }

        // The parser and the constructor run inside the try, so anything they throw is returned as
        // the error instead of propagating.
        try
        {
            var parseRes = pivotViewInfoParser.ParseScreenPreferencesIntoViewInfosByID(preferences);

            var (viewInfos, parseEx) = parseRes;
            if (parseEx is not null)
            {
                return (null, parseEx);
            }

            // Views are keyed by PivotViewId, and two views with the same ID make ToDictionary
            // throw; the catch below returns that as the parse error. A null or empty list gives
            // an empty map.
            var viewInfosByID = viewInfos is { Count: > 0 }
                                    ? viewInfos.ToDictionary(static viewInfo => viewInfo.PivotViewId)
                                    : new Dictionary<Guid, ParsedPivotViewFrom25R2>();

            var defaultPreferencesData = new DefaultScreenPreferencesData(
                companyID: companyId.Value,
                screenId: screenID!,
                preferenceKey: preferenceKey!,
                preferenceType: preferenceType,
                preferences: preferences,
                parsedPivotViewInfosByViewID: viewInfosByID);

            return (defaultPreferencesData, null);
        }
        catch (Exception ex)
        {
            return (null, ex);
        }
    }

    /// <summary>
    /// Builds a record with the empty-object JSON and no views, for a company and screen that have
    /// no preferences row yet.
    /// </summary>
    public static DefaultScreenPreferencesData InsertNewRecord(int companyID, string screenID)
    {
        string preferencesJsonValue = PivotTablePreferences.Values.EmptyJsonObject;

        var newData = new DefaultScreenPreferencesData(
            companyID: companyID,
            screenId: screenID,
            preferenceKey: PivotTablePreferences.Values.PreferenceKey,
            preferenceType: PivotTablePreferences.Values.GridPresentationType_Pivot,
            preferences: preferencesJsonValue,
            parsedPivotViewInfosByViewID: new Dictionary<Guid, ParsedPivotViewFrom25R2>());

        // An Insert set here wins over any later Update from RemoveViewInfo or UpdateViewInfo, so
        // the row is still inserted rather than updated.
        newData.UpdateDbOperation(PivotGridViewDbOperation.Insert);

        return newData;
    }

    /// <summary>
    /// Looks up the exact identifier first. Only when the identifier carries both a table ID and a
    /// note ID does it try the table-ID-only form, then the note-ID-only form. For example, an
    /// identifier with table ID T and note ID N matches a group keyed by T alone. Trivial
    /// identifiers never match.
    /// </summary>
    public bool ContainsViewsForPivot(in PivotTableIdentifier pivotIdentifier)
    {
        if (pivotIdentifier.IsTrivial)
        {
            return false;
        }

        bool exactIdentifierFound = ViewInfosByPivotIdentifier.ContainsKey(pivotIdentifier);
        if (exactIdentifierFound)
        {
            return true;
        }

        if (!pivotIdentifier.HasBothPivotTableIdAndNoteID)
        {
            return false;
        }

        var pivotTableOnlyIdentifier = new PivotTableIdentifier(pivotIdentifier.PivotTableID!.Value);
        bool pivotTableOnlyIdentifierFound = ViewInfosByPivotIdentifier.ContainsKey(pivotTableOnlyIdentifier);
        if (pivotTableOnlyIdentifierFound)
        {
            return true;
        }

        var pivotNoteOnlyIdentifier = new PivotTableIdentifier(pivotIdentifier.PivotNoteID!.Value);
        bool pivotNoteOnlyIdentifierFound = ViewInfosByPivotIdentifier.ContainsKey(pivotNoteOnlyIdentifier);
        return pivotNoteOnlyIdentifierFound;
    }

    /// <summary>
    /// Uses the same fallback order as ContainsViewsForPivot. On success the returned list is the
    /// one stored in the index, so changes to it change the grouping; on failure viewInfos is null.
    /// </summary>
    public bool TryGetViewInfosByPivotIdentifier(
        in PivotTableIdentifier pivotIdentifier,
        out List<ParsedPivotViewFrom25R2>? viewInfos)
    {
        viewInfos = null;

        if (pivotIdentifier.IsTrivial)
        {
            return false;
        }

        if (ViewInfosByPivotIdentifier.TryGetValue(pivotIdentifier, out viewInfos))
        {
            return true;
        }

        if (!pivotIdentifier.HasBothPivotTableIdAndNoteID)
        {
            return false;
        }

        var pivotTableOnlyIdentifier = new PivotTableIdentifier(pivotIdentifier.PivotTableID!.Value);
        if (ViewInfosByPivotIdentifier.TryGetValue(pivotTableOnlyIdentifier, out viewInfos))
        {
            return true;
        }

        var pivotNoteOnlyIdentifier = new PivotTableIdentifier(pivotIdentifier.PivotNoteID!.Value);
        bool foundRes = ViewInfosByPivotIdentifier.TryGetValue(pivotNoteOnlyIdentifier, out viewInfos);
        return foundRes;
    }

    /// <summary>
    /// Returns false and leaves the pending operation unchanged when the ID is unknown. Otherwise
    /// it drops the view from the ID map and, for a chart view with an identifier, from its group.
    /// </summary>
    public bool RemoveViewInfo(Guid pivotViewId)
    {
        if (!ViewInfosByID.TryGetValue(pivotViewId, out var viewInfo))
        {
            return false;
        }

        var removed = ViewInfosByID.Remove(pivotViewId);

        // Mirrors the constructor's filter, so only views that could have been grouped are looked
        // up under their stored identifier.
        if (viewInfo is { PivotIdentifier: { } pivotIdentifier, ViewType: GridViewType.Chart })
        {
            if (ViewInfosByPivotIdentifier.TryGetValue(pivotIdentifier, out var viewsWithSameID))
            {
                viewsWithSameID.Remove(viewInfo);

                // Dropping the emptied group stops ContainsViewsForPivot from reporting a pivot
                // that no longer has views.
                if (viewsWithSameID.Count == 0)
                {
                    ViewInfosByPivotIdentifier.Remove(pivotIdentifier);
                }
            }
        }

        UpdateDbOperation(PivotGridViewDbOperation.Update);
        return removed;
    }

    /// <summary>
    /// Replaces a view by first removing any view with the same PivotViewId and then adding the new
    /// one. Removing first keeps the old entry from lingering in its previous group when the
    /// identifier changed. An unknown ID is simply added.
    /// </summary>
    public void UpdateViewInfo(ParsedPivotViewFrom25R2 newViewInfo)
    {
        newViewInfo.ThrowOnNull();
        
        RemoveViewInfo(newViewInfo.PivotViewId);

        AddViewToInternalMappings(newViewInfo);

        UpdateDbOperation(PivotGridViewDbOperation.Update);
    }

    /// <summary>
    /// Adds a view to the ID map and places it in a group, preferring an existing group over
    /// creating a new key.
    /// </summary>
    private void AddViewToInternalMappings(ParsedPivotViewFrom25R2 newViewInfo)
    {
        // Matches when PivotIdentifier is null or trivial; such views go only into the ID map and
        // are never found by pivot lookups.
        if (newViewInfo is { PivotIdentifier: not { IsTrivial: false } })
        {
            ViewInfosByID[newViewInfo.PivotViewId] = newViewInfo;
            return;
        }

        var pivotIdentifier = newViewInfo.PivotIdentifier!.Value;

        // An existing group for the exact identifier takes the view as is.
        if (ViewInfosByPivotIdentifier.TryGetValue(pivotIdentifier, out var viewWithSameID))
        {
            ViewInfosByID[newViewInfo.PivotViewId] = newViewInfo;
            viewWithSameID.Add(newViewInfo);
            return;
        }

        // A one-part identifier with no existing group starts a new group.
        if (!pivotIdentifier.HasBothPivotTableIdAndNoteID)
        {
            ViewInfosByID[newViewInfo.PivotViewId] = newViewInfo;
            viewWithSameID = new List<ParsedPivotViewFrom25R2>() { newViewInfo };
            ViewInfosByPivotIdentifier.Add(pivotIdentifier, viewWithSameID);
            return;
        }

        // Unlikely, but saved values may contain multiple grid views
        // with the same pivot identifier, when one view was saved under specific PivotTableID value,
        // and the other one - under PivotNoteID. In order to avoid conflicts in newly created preferences,
        // such view using specific PivotTableID will be left as is, while corresponding view using
        // PivotNoteID will become identical, but using only PivotTableID.

        var pivotTableOnlyIdentifier = new PivotTableIdentifier(pivotIdentifier.PivotTableID!.Value);
        // With both IDs present, a table-ID-only group takes precedence. The view stored and
        // grouped is the copy, keyed by the copy's PivotViewId, not newViewInfo itself. For
        // example, table ID T with note ID N, when a group for T alone exists, puts the copy under
        // T.
        if (ViewInfosByPivotIdentifier.TryGetValue(pivotTableOnlyIdentifier, out var viewsWithPivotTableID))
        {
            var newViewWithPivotTableID = newViewInfo.CopyViewWithPartOfIdentifier(usePivotTableID: true);
            
            ViewInfosByID[newViewWithPivotTableID.PivotViewId] = newViewWithPivotTableID;
            viewsWithPivotTableID.Add(newViewWithPivotTableID);
            return;
        }
        
        // Checked only when no table-ID-only group exists.
        var pivotNoteOnlyIdentifier = new PivotTableIdentifier(pivotIdentifier.PivotNoteID!.Value);
        if (ViewInfosByPivotIdentifier.TryGetValue(pivotNoteOnlyIdentifier, out var viewsWithPivotNoteID))
        {
            var newViewWithPivotNoteID = newViewInfo.CopyViewWithPartOfIdentifier(usePivotTableID: false);

            ViewInfosByID[newViewWithPivotNoteID.PivotViewId] = newViewWithPivotNoteID;
            viewsWithPivotNoteID.Add(newViewWithPivotNoteID);
            return;
        }
        
        // Neither partial form is present, so the full two-part identifier becomes a new group.
        ViewInfosByID[newViewInfo.PivotViewId] = newViewInfo;
        viewWithSameID = new List<ParsedPivotViewFrom25R2>() { newViewInfo };
        ViewInfosByPivotIdentifier.Add(pivotIdentifier, viewWithSameID);
    }

    /// <summary>
    /// Keeps the strongest pending operation: any value replaces the default, Update can be raised
    /// to Insert, and Insert is never lowered. For example, Insert followed by Update stays Insert,
    /// while Update followed by Insert becomes Insert.
    /// </summary>
    protected void UpdateDbOperation(PivotGridViewDbOperation operationKind)
    {
        if (DbOperationForMigration == default ||
            (DbOperationForMigration == PivotGridViewDbOperation.Update && operationKind == PivotGridViewDbOperation.Insert))
        {
            DbOperationForMigration = operationKind;
        }
    }

    /// <summary>
    /// Builds the JSON from ViewInfosByID, including non-chart views: an object whose property
    /// names are PivotViewIdStr values and whose values are each view's name/value dictionary. With
    /// no views, the empty-object constant is returned. The original Preferences text is not used.
    /// </summary>
    public string GetUpdatedPreferencesJsonString()
    {
        if (ViewInfosByID.Count == 0)
        {
            return PivotTablePreferences.Values.EmptyJsonObject;
        }

        // Duplicate PivotViewIdStr values would make ToDictionary throw here.
        var viewDictionaries = ViewInfosByID.Values
            .Select(viewInfo => (viewInfo.PivotViewIdStr, (Dictionary<string, object>)viewInfo.ToNameValueDictionary()))
            .ToDictionary(
                keySelector: static p => p.Item1,
                elementSelector: static p => p.Item2);
        
        return Newtonsoft.Json.JsonConvert.SerializeObject(viewDictionaries);
    }
}

/// <summary>
/// Per-user variant of the record; UserName is validated after the base constructor has built the
/// view indexes.
/// </summary>
internal class ScreenPreferencesData : DefaultScreenPreferencesData
{
    public string UserName { get; }

    protected ScreenPreferencesData(
        int companyID,
        string screenId,
        string userName,
        string preferenceKey,
        string preferenceType,
        string? preferences,
        Dictionary<Guid, ParsedPivotViewFrom25R2>? parsedPivotViewInfosByViewID)
        : base(companyID, screenId, preferenceKey, preferenceType, preferences, parsedPivotViewInfosByViewID)
    {
        UserName = userName.CheckIfNullOrWhiteSpace("userName");
    }

    /// <summary>
    /// Hides the base Parse, reusing it for the shared columns and then validating the user name,
    /// so a bad shared column is reported before a bad user name.
    /// </summary>
    public static new (ScreenPreferencesData?, Exception?) Parse(
        object? companyIdObj,
        object? screenIdObj,
        object? userNameObj,
        object? preferenceKeyObj,
        object? preferenceTypeObj,
        object? preferencesObj,
        PivotViewInfoParser pivotViewInfoParser)
    {
        var (defaultData, parseDefaultDataEx) = DefaultScreenPreferencesData.Parse(
                                                    companyIdObj,
                                                    screenIdObj,
                                                    preferenceKeyObj,
                                                    preferenceTypeObj,
                                                    preferencesObj,
                                                    pivotViewInfoParser);
        if (defaultData == null || parseDefaultDataEx != null)
        {
            return (null, parseDefaultDataEx);
        }

        string? userName = userNameObj as string ?? userNameObj?.ToString();

        if (userName.IsNullOrWhiteSpace())
        {
            return (null, new Exception("Failed to parse \"UserName\" value"));
        }

        // Passes the parsed view map so this constructor regroups the same view objects. The base
        // record's pending operation is not carried over; the base Parse never sets it, so it is
        // still the default.
        return (new ScreenPreferencesData(
                    defaultData.CompanyID,
                    defaultData.ScreenID,
                    userName!,
                    defaultData.PreferenceKey,
                    defaultData.PreferenceType,
                    defaultData.Preferences,
                    defaultData.ViewInfosByID),
                null);
    }

    /// <summary>
    /// Same as the base InsertNewRecord but with a user name, and flagged for insert.
    /// </summary>
    public static ScreenPreferencesData InsertNewRecord(int companyID, string screenID, string userName)
    {
        string preferencesJsonValue = PivotTablePreferences.Values.EmptyJsonObject;

        var newData = new ScreenPreferencesData(
            companyID: companyID,
            screenId: screenID,
            userName: userName,
            preferenceKey: PivotTablePreferences.Values.PreferenceKey,
            preferenceType: PivotTablePreferences.Values.GridPresentationType_Pivot,
            preferences: preferencesJsonValue,
            parsedPivotViewInfosByViewID: new Dictionary<Guid, ParsedPivotViewFrom25R2>());

        newData.UpdateDbOperation(PivotGridViewDbOperation.Insert);

        return newData;
    }
}
