/*
 * Turns one raw screen-preference row from a host database into typed fields, plus the pivot-table
 * views found in its preferences text, grouped by pivot identifier. Parse checks each column and
 * hands the preferences string to a PivotViewInfoParser. It keeps only pivot-table views that
 * carry an identifier and sets their shared flag to match whether a username was given. Failures
 * come back as a PivotMigrationException inside ResultOrError instead of being thrown. After
 * construction, RemovePivotViewsFromParentCompanyByPivotIdentifier prunes the grouped views in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Points;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	#region Types
	/// <summary>
	/// Represents the result of parsing the record for a screen preference from a host database.
	/// </summary>
	internal class SharedScreenPreferencesData
	{
		#region Non-public Data Members

		/// <summary>
		/// Mutable store behind ViewInfoByPivotIdentifier; the read-only property hands out the
		/// same lists, so removals made here are visible through it.
		/// </summary>
		protected readonly Dictionary<PivotTableIdentifier, List<PivotViewWithUsernameFrom25R2>> _viewInfoByPivotIdentifier;

		#endregion

		#region Public Properties

		public int CompanyID
		{
			get;
		}

		public string ScreenID
		{
			get;
		}

		public string PreferenceKey
		{
			get;
		}

		public string PreferenceType
		{
			get;
		}

		public string Preferences
		{
			get;
		}

		public IReadOnlyDictionary<PivotTableIdentifier, List<PivotViewWithUsernameFrom25R2>> ViewInfoByPivotIdentifier => _viewInfoByPivotIdentifier;

		#endregion

		#region Constructor/Destructor

		protected SharedScreenPreferencesData(
			int companyID,
			string screenId,
			string preferenceKey,
			string preferenceType,
			string preferences,
			IReadOnlyDictionary<PivotTableIdentifier, List<PivotViewWithUsernameFrom25R2>> viewInfoByPivotIdentifier)
		{
			CompanyID = companyID;
			ScreenID = screenId.CheckIfNullOrWhiteSpace(nameof(screenId));
			PreferenceKey = preferenceKey.CheckIfNullOrWhiteSpace(nameof(preferenceKey));
			PreferenceType = preferenceType.CheckIfNullOrWhiteSpace(nameof(preferenceType));
			// Unlike the three strings above, Preferences is not checked with
			// CheckIfNullOrWhiteSpace; it goes through NullIfWhitespace instead.
			Preferences = preferences.NullIfWhitespace();

			// An argument that is already a Dictionary is kept as the same instance rather than
			// copied, so UserScreenPreferencesData ends up sharing the dictionary built by Parse.
			// Any other map is copied, and null gives an empty dictionary.
			_viewInfoByPivotIdentifier = viewInfoByPivotIdentifier as Dictionary<PivotTableIdentifier, List<PivotViewWithUsernameFrom25R2>>
										 ?? viewInfoByPivotIdentifier?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
										 ?? new Dictionary<PivotTableIdentifier, List<PivotViewWithUsernameFrom25R2>>();
		}

		#endregion

		#region Auxiliary Methods

		/// <summary>
		/// For one pivot identifier, removes every view that IsEquivalentTo one of the given
		/// parent-company views, and drops each entry whose list ends up empty from both
		/// currentEntries and the dictionary.
		/// </summary>
		public void RemovePivotViewsFromParentCompanyByPivotIdentifier(in PivotTableIdentifier pivotIdentifier, IReadOnlyCollection<PivotViewWithUsernameFrom25R2> viewsFromParentCompanyToDelete)
		{
			void RemoveExistingEquivalentPivotViews(List<PivotViewWithUsernameFrom25R2> pivotViewsForPivotIdForm, PivotViewWithUsernameFrom25R2 viewToDelete)
			{
				// Walks backwards so RemoveAt does not shift indexes still to be visited; every
				// equivalent view is removed, not just the first.
				for (int index = pivotViewsForPivotIdForm.Count - 1; index >= 0; index--)
				{
					if (viewToDelete.PivotViewInfo.IsEquivalentTo(pivotViewsForPivotIdForm[index].PivotViewInfo))
					{
						pivotViewsForPivotIdForm.RemoveAt(index);
					}
				}
			}

			// Nothing to prune when there are no views to delete or no entries for this
			// identifier.
			if (viewsFromParentCompanyToDelete.Count == 0 ||
				!_viewInfoByPivotIdentifier.TryGetAllByPivotIdentifier(pivotIdentifier, out var currentEntries) ||
				currentEntries.Count == 0)
			{
				return;
			}

			foreach (var viewToDelete in viewsFromParentCompanyToDelete)
			{
				// Backwards for the same reason: emptied entries are removed from currentEntries
				// during the loop.
				for (int formIndex = currentEntries.Count - 1; formIndex >= 0; formIndex--)
				{
					var (pivotIdWithForm, list) = currentEntries[formIndex];
					RemoveExistingEquivalentPivotViews(list, viewToDelete);

					if (list.Count == 0)
					{
						currentEntries.RemoveAt(formIndex);
						// Keeps the dictionary in step with currentEntries, so later views to
						// delete no longer see this entry.
						_viewInfoByPivotIdentifier.Remove(pivotIdWithForm);
					}
				}
			}

			// If there are no more entries for this pivot identifier, we should fully remove them from the dictionary
			// Because a previously not-migrated screen may (or may not) receive pivot views into a new pivot identifier.
			if (currentEntries.Count == 0)
			{
				_viewInfoByPivotIdentifier.RemoveAllByPivotIdentifier(pivotIdentifier);
			}
		}
		#endregion

		#region Static Methods
		/// <summary>
		/// Creates an instance of <see cref="SharedScreenPreferencesData"/> from a datarow from the host database, parsing the necessary information into the required strongly-typed variables.
		/// </summary>
		/// <param name="companyIdObj">An object extracted from the host database that represents the Company ID.</param>
		/// <param name="screenIdObj">An object extracted from the host database that represents the Screen ID.</param>
		/// <param name="preferenceKeyObj">An object extracted from the host database that represents the Preference Key.</param>
		/// <param name="preferenceTypeObj">An object extracted from the host database that represents the Preference Type.</param>
		/// <param name="preferencesObj">An object extracted from the host database that represents the Preferences.</param>
		public static ResultOrError<SharedScreenPreferencesData> Parse(
			object companyIdObj,
			object screenIdObj,
			object preferenceKeyObj,
			object preferenceTypeObj,
			object preferencesObj,
			string username,
			PivotViewInfoParser pivotViewInfoParser,
			IExecutionObserver observer)
		{
			// Company ID must be an int; the error message shows the raw value or "<null>".
			int? companyID = ParseUtils.ParseAsInt(companyIdObj);

			if (!companyID.HasValue)
			{
				return new PivotMigrationException(
					$"Failed to parse \"{nameof(CompanyID)}\" value: {companyIdObj ?? "<null>"}");
			}

			string screenId = screenIdObj as string ?? screenIdObj?.ToString();
			string preferenceKey = preferenceKeyObj as string ?? preferenceKeyObj?.ToString();
			string preferenceType = preferenceTypeObj as string ?? preferenceTypeObj?.ToString();
			string preferences = preferencesObj as string ?? preferencesObj?.ToString();

			if (screenId.IsNullOrWhiteSpace())
			{
				return new PivotMigrationException(
					$"Failed to parse \"{nameof(ScreenID)}\" value: {screenIdObj ?? "<null>"}");
			}

			if (preferenceKey.IsNullOrWhiteSpace())
			{
				return new PivotMigrationException(
					$"Failed to parse \"{nameof(PreferenceKey)}\" value: {preferenceKeyObj ?? "<null>"}");
			}

			// Preference type is only rejected here when null; screen ID and preference key must
			// also be non-blank.
			if (preferenceType == null)
			{
				return new PivotMigrationException(
					$"Failed to parse \"{nameof(PreferenceType)}\" value: {preferenceTypeObj ?? "<null>"}");
			}

			// Any exception from the parser, the lazy filtering and grouping below, or the
			// constructor checks is wrapped into a PivotMigrationException result.
			try
			{
				var viewInfosParsingResult = pivotViewInfoParser.ParseScreenPreferencesIntoViewInfosByID(preferences);

				if (viewInfosParsingResult.IsError)
					return viewInfosParsingResult.Error;

				var viewInfos25r2 = viewInfosParsingResult.Value;
				// A blank username marks a shared record; UserScreenPreferencesData.Parse always
				// passes a non-blank name, so its views are expected to be non-shared.
				bool isViewShared = username.IsNullOrWhiteSpace();
				bool hasViews = viewInfos25r2.Count > 0;

				// Lazy filter: it and CorrectDataIssues only run when
				// GetViewInfos25r2ByPivotIdentifier enumerates them, which still happens inside
				// the try.
				IEnumerable<ParsedPivotViewFrom25R2> pivotViews25r2 = viewInfos25r2.Where(
					view => view.ViewType == GridViewType.PivotTable && view.PivotIdentifier.HasValue);

				if (hasViews)
				{
					pivotViews25r2 = CorrectDataIssues(pivotViews25r2, isViewShared, observer);
				}
		
				var viewInfos25r2ByPivotIdentifier = GetViewInfos25r2ByPivotIdentifier(username, pivotViews25r2);

				return new SharedScreenPreferencesData(companyID.Value, screenId, preferenceKey, preferenceType, preferences, viewInfos25r2ByPivotIdentifier);
			}
			catch (Exception ex)
			{
				return new PivotMigrationException("An error happened during the parsing of a screen preference record", ex);
			}
		}
		
		/// <summary>
		/// Lazily yields each view, replacing any view whose IsShared differs from
		/// shouldBeSharedView with a copy that has the corrected flag. For example, with username
		/// "admin", shouldBeSharedView is false, so a view with IsShared true becomes a copy with
		/// false. A warning is raised only when an observer is given and ReportWarnings is on.
		/// </summary>
		static IEnumerable<ParsedPivotViewFrom25R2> CorrectDataIssues(
			IEnumerable<ParsedPivotViewFrom25R2> pivotViews25r2,
			bool shouldBeSharedView,
			IExecutionObserver observer)
		{
			foreach (var view in pivotViews25r2)
			{
				if (view.IsShared != shouldBeSharedView)
				{
					if (observer != null && PivotTablesMigrationUpgradeStep.ReportWarnings)
					{
						var message =
							$"The pivot view {view.ToString()} has an incorrect value for the \"IsShared\" property. " +
							$"The value will be corrected to \"{shouldBeSharedView}\".";

						observer.Warning(new PivotMigrationException(message));
					}

					yield return new ParsedPivotViewFrom25R2(
						view.PivotViewId,
						view.ViewType,
						view.PivotIdentifier,
						view.PivotTableName,
						view.IsDefault,
						shouldBeSharedView,
						view.IsFavorite);
				}
				else
				{
					yield return view;
				}
			}
		}

		/// <summary>
		/// Groups views by their pivot identifier and pairs each with the username, which is blank
		/// for shared records. The filter in Parse already guarantees HasValue, so CheckIfNull only
		/// guards the nullable.
		/// </summary>
		private static Dictionary<PivotTableIdentifier, List<PivotViewWithUsernameFrom25R2>> GetViewInfos25r2ByPivotIdentifier(
			string username,
			IEnumerable<ParsedPivotViewFrom25R2> parsedPivotViewInfos25R2)
		{
			return
				parsedPivotViewInfos25R2.GroupBy(parsedJsonViewInfo => parsedJsonViewInfo.PivotIdentifier.CheckIfNull("parsedJsonViewInfo.PivotIdentifier"))
										.ToDictionary(group => group.Key,
													  group => group.Select(
														  parsedJsonViewInfo => new PivotViewWithUsernameFrom25R2(parsedJsonViewInfo, username))
																	.ToList());
		}

		#endregion
	}
	#endregion
}
