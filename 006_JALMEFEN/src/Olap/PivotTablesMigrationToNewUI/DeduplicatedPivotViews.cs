/*
 * Splits parsed pivot views into shared ones, whose username is null or whitespace, and personal
 * ones, then removes duplicates within each set. Create partitions the input with a lookup and
 * groups personal views by username, ignoring case. Every set of two or more views goes through
 * DeduplicatePivotViews, which passes the comparison and the merging of default and non-default
 * views to PivotViewsDeduplication and rewraps the survivors with the set's username.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JALMEFEN.Common;

namespace JALMEFEN.Olap.PivotTablesMigrationToNewUI;

internal class DeduplicatedPivotViews
{
	public IReadOnlyList<PivotViewWithUsernameFrom25R2> SharedViews { get; }

	public IReadOnlyDictionary<string, IReadOnlyList<PivotViewWithUsernameFrom25R2>> PersonalViewsByUsername { get; }

	private DeduplicatedPivotViews(
		IEnumerable<PivotViewWithUsernameFrom25R2>? sharedViews,
		IReadOnlyDictionary<string, IReadOnlyList<PivotViewWithUsernameFrom25R2>>? personalViewsByUsername)
	{
		// ToList builds a new list, so later changes to the caller's sequence don't reach this
		// instance; null gives an empty list.
		SharedViews = sharedViews?.ToList() ?? new List<PivotViewWithUsernameFrom25R2>();
		// The fallback uses the same case-insensitive comparer as
		// GroupAndDeduplicatePersonalViews, so lookups behave alike whether or not personal views
		// existed.
		PersonalViewsByUsername = personalViewsByUsername ?? new Dictionary<string, IReadOnlyList<PivotViewWithUsernameFrom25R2>>(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Returned for null input; both of its collections are empty.
	/// </summary>
	private static DeduplicatedPivotViews Empty { get; } = new DeduplicatedPivotViews(null, null);

	public static DeduplicatedPivotViews Create(IEnumerable<PivotViewWithUsernameFrom25R2>? parsedViewInfos)
	{
		if (parsedViewInfos is null)
		{
			return Empty;
		}

		// A lookup yields an empty sequence for a missing key, so indexing true or false works
		// even when all views fall on one side.
		var sharedAndPersonalViews = parsedViewInfos.ToLookup(viewInfo => viewInfo.Username.IsNullOrWhiteSpace());

		List<PivotViewWithUsernameFrom25R2> sharedViews = sharedAndPersonalViews[true].ToList();
		IEnumerable<PivotViewWithUsernameFrom25R2> personalViews = sharedAndPersonalViews[false];

		// A single shared view is kept as is, with its original blank username, while two or more
		// are rebuilt with a null username by DeduplicatePivotViews.
		List<PivotViewWithUsernameFrom25R2> deduplicatedSharedViews = sharedViews.Count is > 1
			                                                              ? DeduplicatePivotViews(null, sharedViews)
			                                                              : sharedViews;

		var deduplicatedPersonalViewsByUsername = GroupAndDeduplicatePersonalViews(personalViews);

		return new DeduplicatedPivotViews(deduplicatedSharedViews, deduplicatedPersonalViewsByUsername);
	}

	private static IReadOnlyDictionary<string, IReadOnlyList<PivotViewWithUsernameFrom25R2>> GroupAndDeduplicatePersonalViews(IEnumerable<PivotViewWithUsernameFrom25R2> personalViews)
	{
		var result = new Dictionary<string, IReadOnlyList<PivotViewWithUsernameFrom25R2>>(StringComparer.OrdinalIgnoreCase);

		// Views of "Admin" and "admin" form one group keyed by the first-seen spelling, and the
		// result dictionary uses the same comparer, so Add never meets a duplicate key.
		var groupedByUsername = personalViews.GroupBy(viewInfo => viewInfo.Username, StringComparer.OrdinalIgnoreCase);

		foreach (var usernameGroup in groupedByUsername)
		{
			string username = usernameGroup.Key;
			List<PivotViewWithUsernameFrom25R2> userViews = usernameGroup.ToList(4);

			switch (userViews.Count)
			{
				case 0:
					continue;
				case 1:
					result.Add(username, userViews);
					continue;
			}

			List<PivotViewWithUsernameFrom25R2> deduplicatedViews = DeduplicatePivotViews(username, userViews);

			// An empty deduplication result leaves the user out of the dictionary instead of
			// storing an empty list.
			if (deduplicatedViews.Count > 0)
			{
				result.Add(username, deduplicatedViews);
			}
		}

		return result;
	}

	private static List<PivotViewWithUsernameFrom25R2> DeduplicatePivotViews(string? username, List<PivotViewWithUsernameFrom25R2> userOrSharedViews)
	{
		if (userOrSharedViews.Count <= 1)
		{
			return userOrSharedViews;
		}

		// The first pass works on the inner PivotViewInfo objects, so usernames are dropped here
		// and reattached below.
		var deduplicatedViews = PivotViewsDeduplication.DeduplicatePivotViews(userOrSharedViews.Select(v => v.PivotViewInfo)).ToList(userOrSharedViews.Count);

		// When a single view survives, the merge pass is skipped; for example, three inputs
		// reduced to one give a one-item list with the given username.
		if (deduplicatedViews.Count is 1)
		{
			var result = new PivotViewWithUsernameFrom25R2(deduplicatedViews[0], username);

			return new List<PivotViewWithUsernameFrom25R2>(1) { result };
		}

		// Two or more survivors go through the second pass that merges default and non-default
		// views, and each is rewrapped with the username, which is null for shared views.
		return PivotViewsDeduplication.DeduplicatePivotViewsAndMergeDefaultAndNonDefaultViews(deduplicatedViews)
		                              .Select(viewInfo => new PivotViewWithUsernameFrom25R2(viewInfo, username))
		                              .ToList(deduplicatedViews.Count);
	}
}
