/*
 * Combines a screen's shared default preferences, read through the parent PreferencesSetForScreen,
 * with one user's own preferences to find the saved view for a pivot table. Lookups consult both
 * levels, reject ambiguous results and prefer the user's view. Missing records can be linked in
 * afterwards: the default one through the parent, the user one here.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.Common;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI;

internal class ScreenPreferencesSetForUser
{
    private readonly PreferencesSetForScreen _parentPreferencesSet;

    public int CompanyID { get; }
    public string ScreenID { get; }
    public string UserName { get; }
    /// <summary>
    /// Read through the parent on every access, so a default record linked later through the parent
    /// is visible here too.
    /// </summary>
    public DefaultScreenPreferencesData DefaultPreferences => _parentPreferencesSet.DefaultPreferences;
    public ScreenPreferencesData? UserPreferences { get; private set; }

    public ScreenPreferencesSetForUser(
        int companyID,
        string screenID,
        string userName,
        PreferencesSetForScreen parentPreferencesSet,
        ScreenPreferencesData? userPreferences)
    {
        CompanyID = companyID;
        ScreenID = screenID.CheckIfNullOrWhiteSpace(nameof(screenID));
        UserName = userName.CheckIfNullOrWhiteSpace(nameof(userName));
        _parentPreferencesSet = parentPreferencesSet.CheckIfNull();
        UserPreferences = userPreferences;
    }

    /// <summary>
    /// Returns (view, null) when exactly one view is found, (null, null) when none is, and (null,
    /// error) when both levels together hold more than one. For example, one default view plus one
    /// user view gives a count of 2 and an error.
    /// </summary>
    public (ParsedPivotViewFrom25R2?, Exception?) GetExistingViewInfoForPivot(PivotTableWithFilterData pivotWithFilter)
    {
        var pivotIdentifier =
            new PivotTableIdentifier(pivotWithFilter.PivotTable.PivotTableID, pivotWithFilter.PivotTable.NoteID);

        List<ParsedPivotViewFrom25R2>? foundDefaultViews = null;
        List<ParsedPivotViewFrom25R2>? foundUserViews = null;

        // Each lookup falls back from the exact identifier to the table-only and note-only forms.
        DefaultPreferences?.TryGetViewInfosByPivotIdentifier(in pivotIdentifier, out foundDefaultViews);
        UserPreferences?.TryGetViewInfosByPivotIdentifier(in pivotIdentifier, out foundUserViews);

        int foundDefaultViewsCount = foundDefaultViews?.Count ?? 0;
        int foundUserViewsCount = foundUserViews?.Count ?? 0;

        // Default-level preferences (which don't list user name at all) are used as a fallback,
        // and may exist alongside user-specific ones, in which case user-level experience overrides default one.
        //
        // Existence of more than one grid view per company ID, screen ID and pivot identifier is considered
        // an unexpected behavior and is considered an error state: data can't be modified by SysUpdate changes.
        if (foundDefaultViewsCount + foundUserViewsCount > 1)
        {
            var errorStr = $"Pivot table {pivotWithFilter.PivotName} with ID {pivotWithFilter.PivotTable.PivotTableID}, Company ID {CompanyID}, " +
                           $"and screen {pivotWithFilter.PivotTable.ScreenID} has inconsistent screen preferences data. " +
                           "It has more than one corresponding grid view.";
            
            return (null, new Exception(errorStr));
        }

        // With at most one view in total, this picks whichever level has it, checking the user
        // view first.
        ParsedPivotViewFrom25R2? viewInfo = foundUserViews?.FirstOrDefault() ?? foundDefaultViews?.FirstOrDefault();

        return (viewInfo, null);
    }

    public DefaultScreenPreferencesData LinkMissingDefaultPreferencesRecord(
        DefaultScreenPreferencesData missingDefaultPreferencesNewRecord)
    {
        return _parentPreferencesSet.LinkMissingDefaultPreferencesRecord(missingDefaultPreferencesNewRecord);
    }

    /// <summary>
    /// The ??= assigns, and validates the argument, only when no user record exists yet; otherwise
    /// the existing record is returned and the argument is ignored.
    /// </summary>
    public ScreenPreferencesData LinkMissingUserPreferencesRecord(ScreenPreferencesData missingUserPreferencesNewRecord)
    {
        UserPreferences ??= missingUserPreferencesNewRecord.CheckIfNull();

        return UserPreferences;
    }
}
