/*
 * Turns one pivot table's combined data (its filter, its view info and the table itself) into a
 * view entry for the newer grid UI. The entry goes into either the shared default preferences or
 * the user's own preferences. The sharing flag is worked out first, because it also decides which
 * set is checked for the default flag. An existing entry with the same view id is removed from
 * both sets, and a missing preferences record is created and linked before the entry is written.
 */
using JALMEFEN.Common;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;
using System;


namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI;

internal static class ScreenPreferencesMigrator
{
	public static void CreateOrUpdatePivotTablePreferencesDto(PivotTableCombinedData pivotTableCombinedData)
	{
		// An entry that has view info but no filter is left untouched.
		if (pivotTableCombinedData.Filter == null && pivotTableCombinedData.PivotViewInfo != null)
			return;

		var screenPreferencesSetForUser = pivotTableCombinedData.PivotPreferencesSet;
		var isSharedPivotTable = IsSharedPivotTable(pivotTableCombinedData);
		var isDefaultPivotTable = IsDefaultPivotTable(pivotTableCombinedData, pivotTableCombinedData.PivotPreferencesSet, isSharedPivotTable);

		var isFavorite = pivotTableCombinedData.PivotViewInfo?.IsFavorite;
		// The name is taken from the filter unless NullIfWhitespace rejects it. Otherwise it falls
		// back to the view's pivot table name, then to the table's own name.
		var viewName = pivotTableCombinedData.Filter?.FilterName.NullIfWhitespace() ?? pivotTableCombinedData.PivotViewInfo?.PivotTableName ?? pivotTableCombinedData.PivotTable.Name;
		// Reusing the existing view id lets the update replace the earlier entry; a view with no
		// view info gets a fresh Guid.
		var pivotViewGuid = pivotTableCombinedData.PivotViewInfo?.PivotViewId ?? Guid.NewGuid();
		var pivotTableIdentifierFor25R2 = new PivotTableIdentifier(pivotTableCombinedData.PivotTable.PivotTableID, pivotTableCombinedData.PivotTable.NoteID);

		var pivotViewFor2025R2 = new ParsedPivotViewFrom25R2(
			pivotViewGuid,
			GridViewType.PivotTable,
			pivotTableIdentifierFor25R2,
			viewName,
			isDefaultPivotTable,
			isSharedPivotTable,
			isFavorite
		);

		// Removing the entry from both sets means it ends up only in the set chosen below, even if
		// its sharing flag has changed.
		if (pivotTableCombinedData.PivotViewInfo != null)
		{
			screenPreferencesSetForUser.DefaultPreferences?.RemoveViewInfo(pivotViewGuid);
			screenPreferencesSetForUser.UserPreferences?.RemoveViewInfo(pivotViewGuid);
		}

		DefaultScreenPreferencesData preferenceData = isSharedPivotTable ? screenPreferencesSetForUser.DefaultPreferences : screenPreferencesSetForUser.UserPreferences;
		preferenceData ??= GenerateAndLinkMissingScreenPreferenceRecord(screenPreferencesSetForUser, isSharedPivotTable);
		preferenceData.UpdateViewInfo(pivotViewFor2025R2);
	}

	/// <summary>
	/// The filter's flag wins, then the view's own flag; with neither, the view counts as shared.
	/// </summary>
	private static bool IsSharedPivotTable(PivotTableCombinedData pivotTableCombinedData)
	{
		if (pivotTableCombinedData.Filter != null)
			return pivotTableCombinedData.Filter.IsShared;

		if (pivotTableCombinedData.PivotViewInfo?.IsShared != null)
			return pivotTableCombinedData.PivotViewInfo.IsShared.Value;

		return true;
	}

	/// <summary>
	/// If the target set already has a default view in the new UI, only the view's own default flag
	/// counts, so a filter's default flag cannot add a second default.
	/// </summary>
	private static bool IsDefaultPivotTable(PivotTableCombinedData pivotTableCombinedData, ScreenPreferencesSetForUser screenPreferencesSetForUser, bool newIsSharedValue)
	{
		DefaultScreenPreferencesData screenPreferencesWithNewUi = newIsSharedValue ? screenPreferencesSetForUser.DefaultPreferences : screenPreferencesSetForUser.UserPreferences;
		if (screenPreferencesWithNewUi?.HasDefaultViewInNewUI == true)
			return pivotTableCombinedData.PivotViewInfo?.IsDefault ?? false;

		if (pivotTableCombinedData.Filter != null)
			return pivotTableCombinedData.Filter.IsDefault;

		if (pivotTableCombinedData.PivotViewInfo?.IsDefault != null)
			return pivotTableCombinedData.PivotViewInfo.IsDefault.Value;

		return false;
	}

	/// <summary>
	/// A shared view gets a company and screen default record. Otherwise a user record is created
	/// for the user name, or for the admin user when the name is blank. Each new record is linked
	/// into the set and returned.
	/// </summary>
	private static DefaultScreenPreferencesData GenerateAndLinkMissingScreenPreferenceRecord(ScreenPreferencesSetForUser pivotPreferencesSet, bool isShared)
	{
		if (isShared)
		{
			var newRecord = DefaultScreenPreferencesData.InsertNewRecord(pivotPreferencesSet.CompanyID, pivotPreferencesSet.ScreenID);
			return pivotPreferencesSet.LinkMissingDefaultPreferencesRecord(newRecord);
		}
		else
		{
			var userName = pivotPreferencesSet.UserName.NullIfWhitespace() ?? DbConstants.AdminUser;
			var newRecord = ScreenPreferencesData.InsertNewRecord(pivotPreferencesSet.CompanyID, pivotPreferencesSet.ScreenID, userName);
			return pivotPreferencesSet.LinkMissingUserPreferencesRecord(newRecord);
		}
	}
}
