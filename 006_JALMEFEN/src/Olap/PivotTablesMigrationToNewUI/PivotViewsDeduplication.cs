#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JALMEFEN.Common;

namespace JALMEFEN.Olap.PivotTablesMigrationToNewUI
{
	[PXInternalUseOnly]
	public static class PivotViewsDeduplication
	{
		/// <summary>
		/// Empty or null input succeeds with a null view; a single view is returned unchanged;
		/// failure to choose among several gives the factory's exception or a default one.
		/// </summary>
		public static ResultOrError<PivotViewWithUsernameFrom25R2?> TryResolvePivotView25R2DuplicatesForSamePivot(
			string? usernameFrom25r1, bool hasDataIn25R1, IReadOnlyCollection<PivotViewWithUsernameFrom25R2>? pivotViewInfo25r2Duplicates,
			Func<Exception>? errorFactory)
		{
			if (pivotViewInfo25r2Duplicates?.Count is null or 0)
				return new ResultOrError<PivotViewWithUsernameFrom25R2?>((PivotViewWithUsernameFrom25R2?)null);
			
			if (pivotViewInfo25r2Duplicates.Count == 1)
				return pivotViewInfo25r2Duplicates.First();

			var resolutionResult = hasDataIn25R1
				? TryResolvePivotView25R2DuplicatesWithPivotDataFrom25R1(usernameFrom25r1, pivotViewInfo25r2Duplicates)
				: TryResolvePivotView25R2DuplicatesWithoutPivotDataFrom25R1(pivotViewInfo25r2Duplicates);

			if (resolutionResult is not null)
			{
				// A chosen view with no owner that is not yet marked shared is rebuilt as shared
				// and given the migrated user's name, so it is never left both ownerless and
				// personal.
				if (resolutionResult.Username.IsNullOrWhiteSpace() &&
				    (resolutionResult.PivotViewInfo.IsShared is not true))
				{
					resolutionResult = new PivotViewWithUsernameFrom25R2(
						new ParsedPivotViewFrom25R2(
							resolutionResult.PivotViewInfo.PivotViewId,
							resolutionResult.PivotViewInfo.ViewType,
							resolutionResult.PivotViewInfo.PivotIdentifier,
							resolutionResult.PivotViewInfo.PivotTableName,
							resolutionResult.PivotViewInfo.IsDefault,
							isShared: true,
							resolutionResult.PivotViewInfo.IsFavorite
						),
						usernameFrom25r1);
				}
				
				return resolutionResult;
			}
			
			var ex = errorFactory?.Invoke();

			ex ??= new PivotMigrationException("Failed to resolve pivot view duplicates");

			return ex;
		}
		
		private static PivotViewWithUsernameFrom25R2? TryResolvePivotView25R2DuplicatesWithoutPivotDataFrom25R1(
			IReadOnlyCollection<PivotViewWithUsernameFrom25R2> pivotViewInfo25r2Duplicates)
		{
			var deduplicatedViews = DeduplicatedPivotViews.Create(pivotViewInfo25r2Duplicates);
			
			// With no shared views, a result is returned only if exactly one user owns exactly one
			// personal view; any other mix is treated as unresolvable.
			if (deduplicatedViews.SharedViews.Count == 0)
				return deduplicatedViews is { PersonalViewsByUsername.Count: 1 } &&
				       deduplicatedViews.PersonalViewsByUsername.Values.FirstOrDefault() is { Count: 1 } personalViews
					? personalViews[0]
					: (PivotViewWithUsernameFrom25R2?)null;

			// When shared views exist, personal views are ignored and exactly one shared view must
			// remain.
			return deduplicatedViews.SharedViews.Count == 1
				? deduplicatedViews.SharedViews[0]
				: (PivotViewWithUsernameFrom25R2?)null;
		}

		/// <summary>
		/// Attempts to find a Pivot View for a user from a collection of Pivot Views for the same Pivot Table. Used
		/// when there is migratable data in the DB for 25R1.
		/// </summary>
		/// <param name="pivotViewInfo25r2Duplicates">A collection of Pivot Views (for the same Pivot Table) for which to
		/// perform its resolution</param>
		/// <returns>A Pivot View for the user that is satisfying all resolution conditions (shared Pivot Views are
		/// preferred among the remaining candidates), or null if the duplicates cannot be resolved.</returns>
		/// <remarks>
		/// We take advantage of the following facts:
		/// 1. Before 25.200.0133/21R3, it was possible to create multiple views with the same name (obtaining
		/// several problems along with it, which 25.200.0133 fixes).
		/// 2. After this fix, it is not possible to create multiple views with the same name. However, there remains
		/// a possibility to opt out for duplicate views if the "non-unique-view-name" interface style hint is applied,
		/// thus still problematic cases are possible and must be resolved during migrations.
		/// 3. Problematic cases are duplicates of views with the same name.
		/// </remarks>
		private static PivotViewWithUsernameFrom25R2? TryResolvePivotView25R2DuplicatesWithPivotDataFrom25R1(
			string? usernameFrom25r1,
			IReadOnlyCollection<PivotViewWithUsernameFrom25R2> pivotViewInfo25r2Duplicates)
		{
			// Whitespace is normalised to null so that an empty name matches views whose owner is
			// null in the comparison below.
			usernameFrom25r1 = usernameFrom25r1?.NullIfWhitespace();
			
			// Views that were created by the currently migrated user are preferred when accessing personal
			// views. It is common for users to have several personal views of the same name across their
			// user account, and the preferred resolution is to deliver the personal view the the currently migrated
			// user, as that would be the easier to explain (and possibly to exclude migration problems)
			// to the customer.
			var pivotViewsOfMigratedUser = pivotViewInfo25r2Duplicates
				.Where(pivotView => string.Equals(pivotView.Username, usernameFrom25r1, StringComparison.OrdinalIgnoreCase))
				.ToList(pivotViewInfo25r2Duplicates.Count);

			// If the migrated user owns none of the views, resolution falls back to the whole set.
			var pivotViewsOfMigratedUserOrAllPivotViews =
				pivotViewsOfMigratedUser.Count > 0 ? pivotViewsOfMigratedUser : pivotViewInfo25r2Duplicates;

			if (pivotViewsOfMigratedUserOrAllPivotViews.Count == 1)
				return pivotViewsOfMigratedUserOrAllPivotViews.First();
				
			// From here on, the results carry the migrated user's name even when they came from
			// the fallback set of other users' views.
			var duplicateViews25r2 = DeduplicatePivotViews(pivotViewsOfMigratedUserOrAllPivotViews.Select(v => v.PivotViewInfo))
				.ToList(pivotViewsOfMigratedUserOrAllPivotViews.Count);

			if (duplicateViews25r2.Count == 1)
				return new PivotViewWithUsernameFrom25R2(duplicateViews25r2[0], usernameFrom25r1);

			// Normally, we would prefer custom default views to out-of-box ones
			var duplicateViewsWithDefaultsMergedIntoNonDefault = DeduplicatePivotViewsAndMergeDefaultAndNonDefaultViews(duplicateViews25r2)
				.ToList(duplicateViews25r2.Count);

			if (duplicateViewsWithDefaultsMergedIntoNonDefault.Count == 1)
				return new PivotViewWithUsernameFrom25R2(duplicateViewsWithDefaultsMergedIntoNonDefault[0], usernameFrom25r1);

			var sharedViewsCandidates = TryResolvingSharedViewsFromDuplicates(duplicateViewsWithDefaultsMergedIntoNonDefault);

			if (sharedViewsCandidates.Count == 1)
				return new PivotViewWithUsernameFrom25R2(sharedViewsCandidates[0], usernameFrom25r1);

			return null;
		}

		/// <summary>
		/// Leaves only one view per view name within a collection
		/// </summary>
		[return: NotNullIfNotNull("pivotViewInfo25r2Duplicates")]
		internal static IEnumerable<ParsedPivotViewFrom25R2>? DeduplicatePivotViews(IEnumerable<ParsedPivotViewFrom25R2>? pivotViewInfo25r2Duplicates)
		{
			// The pivot reference is left out of the key, since all inputs here are expected to
			// belong to the same pivot.
			return pivotViewInfo25r2Duplicates?
				.GroupBy(viewInfo => (viewInfo.PivotTableName, viewInfo.ViewType, viewInfo.IsDefault, viewInfo.IsShared))
				.Select(group => group.First());
		}
		
		/// <param name="pivotViewInfo25r2DuplicatesWithSamePivot">A number of pivot views 
		/// (<see cref="ParsedPivotViewFrom25R2.PivotTableName"/> and <see cref="ParsedPivotViewFrom25R2.ViewType"/>
		/// should match and <see cref="ParsedPivotViewFrom25R2.IsShared"/>)</param>
		[return: NotNullIfNotNull("pivotViewInfo25r2DuplicatesWithSamePivot")]
		internal static IEnumerable<ParsedPivotViewFrom25R2>? DeduplicatePivotViewsAndMergeDefaultAndNonDefaultViews(
			IReadOnlyCollection<ParsedPivotViewFrom25R2>? pivotViewInfo25r2DuplicatesWithSamePivot)
		{
			if (pivotViewInfo25r2DuplicatesWithSamePivot?.Count is null or 0)
				yield break;
			
			if (pivotViewInfo25r2DuplicatesWithSamePivot.Count == 1)
			{
				yield return pivotViewInfo25r2DuplicatesWithSamePivot.First();
			}
			else
			{
				// The default flag is left out of the key so that a default and a non-default
				// version of the same view end up in one group.
				var groupedViews = pivotViewInfo25r2DuplicatesWithSamePivot
					.GroupBy(viewInfo => (viewInfo.PivotTableName, viewInfo.ViewType, viewInfo.IsShared));
				
				foreach (var viewsGroup in groupedViews)
				{
					var (defaultView, nonDefaultView) = GroupDefaultAndNonDefault(viewsGroup);
					
					// try pick the default one only if there is no subset, otherwise pick a non-default one
					var selected = (defaultView, nonDefaultView) switch
					{
						{defaultView: { }, nonDefaultView: { }} => nonDefaultView,
						{ nonDefaultView: { }} => nonDefaultView,
						{defaultView: { }} => defaultView,
						_ => null
					};
					
					if (selected is not null)
						yield return selected;
				}
			}
		}

		/// <summary>
		/// Tries to resolve 25R2 pivot views which have duplicates, due to a problem how the migration of 25R1 pivot tables and pivot views had
		/// been performed before version 21R3.25.200.0135.
		/// </summary>
		/// <param name="duplicateViews25r2">A collection of views of the same Pivot</param>
		private static IReadOnlyList<ParsedPivotViewFrom25R2> TryResolvingSharedViewsFromDuplicates(IReadOnlyCollection<ParsedPivotViewFrom25R2> duplicateViews25r2)
		{
			if (duplicateViews25r2.Count == 0)
				return Array.Empty<ParsedPivotViewFrom25R2>();
			
			// A null shared flag is counted as personal.
			var sharedViewsOrCommonViews = duplicateViews25r2.ToLookup(view => view.IsShared ?? false);
			var sharedViews = sharedViewsOrCommonViews[true].ToList();
			var personalViews = sharedViewsOrCommonViews[false].ToList();

			// the shared view is taken if we have it
			return sharedViews.Count > 0 ? sharedViews : personalViews;
		}

		/// <summary>
		/// Returns the last default and last non-default seen before both are found; within a
		/// group, a null default flag counts as non-default.
		/// </summary>
		internal static (ParsedPivotViewFrom25R2?, ParsedPivotViewFrom25R2?) GroupDefaultAndNonDefault(IEnumerable<ParsedPivotViewFrom25R2> viewsGroup)
		{
			ParsedPivotViewFrom25R2? defaultView = null;
			ParsedPivotViewFrom25R2? nonDefaultView = null;
				
			foreach (var view in viewsGroup)
			{
				if (view.IsDefault ?? false)
					defaultView = view;
				else
					nonDefaultView = view;

				// Scanning stops as soon as one of each kind has been found.
				if (defaultView is not null && nonDefaultView is not null)
					break;
			}

			return (defaultView, nonDefaultView);
		}
	}
}
