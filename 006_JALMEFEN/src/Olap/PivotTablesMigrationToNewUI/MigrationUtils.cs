using JALMEFEN.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace JALMEFEN.Olap.PivotTablesMigrationToNewUI
{
	/// <summary>
	/// Provides methods for migrating data from pivot tables to a new UI.
	/// </summary>
	[PXInternalUseOnly]
	public static class MigrationUtils
	{
		/// <summary>
		/// Tries to obtain all the values corresponding to the keys based on <paramref name="pivotIdentifier"/>,
		/// ignoring values corresponding to <see cref="PivotTableIdentifier"/>'s that are <see cref="PivotTableIdentifier.IsTrivial"/>.
		/// </summary>
		public static bool TryGetAllByPivotIdentifier<TValue>(this IReadOnlyDictionary<PivotTableIdentifier, TValue> valuesByPivotIdentifier,
			in PivotTableIdentifier pivotIdentifier,
			[NotNullWhen(true)] out List<KeyValuePair<PivotTableIdentifier, TValue>>? valuesByPivotIdentifierForm) where TValue : class
			{
				valuesByPivotIdentifier.ThrowOnNull(nameof(valuesByPivotIdentifier));

				valuesByPivotIdentifierForm = null;

				// Trivial identifiers never match anything, and the out list stays null.
				if (pivotIdentifier.IsTrivial)
					return false;

				bool foundAtLeastOneValue = false;

				if (valuesByPivotIdentifier.TryGetValue(pivotIdentifier, out TValue? value))
				{
					foundAtLeastOneValue = true;
					var pair = new KeyValuePair<PivotTableIdentifier, TValue>(pivotIdentifier, value);
					valuesByPivotIdentifierForm = new List<KeyValuePair<PivotTableIdentifier, TValue>>(capacity: 4) { pair };
				}

				// A composite key also matches entries stored under its table ID alone and its
				// note ID alone. So up to three pairs come back, in the order composite, by ID, by
				// note ID.
				if (!pivotIdentifier.HasBothPivotTableIdAndNoteID)
					return foundAtLeastOneValue;

				var identifierById = new PivotTableIdentifier(pivotIdentifier.PivotTableID.Value);
				if (valuesByPivotIdentifier.TryGetValue(identifierById, out TValue? valueById))
				{
					foundAtLeastOneValue = true;
					valuesByPivotIdentifierForm ??= new List<KeyValuePair<PivotTableIdentifier, TValue>>(capacity: 2);
					var pair = new KeyValuePair<PivotTableIdentifier, TValue>(identifierById, valueById);
					valuesByPivotIdentifierForm.Add(pair);
				}

				var identifierByNoteId = new PivotTableIdentifier(pivotIdentifier.PivotNoteID.Value);
				if (valuesByPivotIdentifier.TryGetValue(identifierByNoteId, out TValue? valueByNoteId))
				{
					foundAtLeastOneValue = true;
					valuesByPivotIdentifierForm ??= new List<KeyValuePair<PivotTableIdentifier, TValue>>(capacity: 1);
					var pair = new KeyValuePair<PivotTableIdentifier, TValue>(identifierByNoteId, valueByNoteId);
					valuesByPivotIdentifierForm.Add(pair);
				}

				return foundAtLeastOneValue;
			}

		public static bool RemoveAllByPivotIdentifier<TValue>(this IDictionary<PivotTableIdentifier, TValue> valuesByPivotIdentifier,
			in PivotTableIdentifier pivotIdentifier) where TValue : class
		{
			valuesByPivotIdentifier.ThrowOnNull(nameof(valuesByPivotIdentifier));

			if (pivotIdentifier.IsTrivial)
				return false;

			// Removes the composite key and, when both parts exist, each single-part key. The
			// result is true if any of them was removed.
			bool removedAtLeastOneValue = valuesByPivotIdentifier.Remove(pivotIdentifier);

			if (!pivotIdentifier.HasBothPivotTableIdAndNoteID)
				return removedAtLeastOneValue;

			var identifierById = new PivotTableIdentifier(pivotIdentifier.PivotTableID.Value);
			var identifierByNoteId = new PivotTableIdentifier(pivotIdentifier.PivotNoteID.Value);

			removedAtLeastOneValue |= valuesByPivotIdentifier.Remove(identifierById);
			removedAtLeastOneValue |= valuesByPivotIdentifier.Remove(identifierByNoteId);

			return removedAtLeastOneValue;
		}

		/// <summary>
		/// Resolves the shared flag of a pivot view: the 25R2 flag takes precedence over the 25R1 one;
		/// when neither exists, the 26R2 flag is used, and a missing 26R2 flag counts as shared.
		/// </summary>
		public static bool IsSharedPivotView(bool? isSharedIn25r1, bool? isSharedIn25r2, bool? isSharedIn26r2)
		{
			if (isSharedIn25r2 != null)
				return isSharedIn25r2.Value;
			if (isSharedIn25r1 != null)
				return isSharedIn25r1.Value;
			// With no 25R1 or 25R2 flag, a null 26R2 flag counts as shared.
			return isSharedIn26r2 == null || isSharedIn26r2.Value;
		}

		/// <summary>
		/// Determines whether a pivot view should be considered default or not
		/// according to the new schema from 26R2.
		/// </summary>
		/// <seealso cref="ShouldConsiderPivotViewDefaultBeforeMigration26r2(bool?, bool?, bool?)"/>
		public static bool IsDefaultPivotView(bool defaultViewExistsInViewGroupIn26r2, bool? isDefault25r1, bool? isDefault25r2, bool? isDefault26r2,
			string? newUsername, string? oldUsername, bool newIsShared, bool? oldIsShared)
		{
			// A null 26R2 default flag, a change in sharing, or a different owner of a private
			// view, with owners compared ignoring case, all count as a changed association.
			bool viewAssociationChanged = isDefault26r2 == null || newIsShared != oldIsShared ||
				!newIsShared && !string.Equals(newUsername, oldUsername, StringComparison.OrdinalIgnoreCase);

			// When the group already has a default in 26R2, the stored flag holds only if the
			// association is unchanged. Otherwise the pre-migration flags decide.
			if (defaultViewExistsInViewGroupIn26r2)
				return isDefault26r2 == true && !viewAssociationChanged;

			return ShouldConsiderPivotViewDefaultBeforeMigration26r2(isDefault25r1, isDefault25r2, isDefault26r2);
		}

		/// <summary>
		/// Takes the 25R2 default flag, then the 25R1 one, then the 26R2 one; a missing flag counts as not default.
		/// </summary>
		public static bool ShouldConsiderPivotViewDefaultBeforeMigration26r2(bool? isDefault25r1, bool? isDefault25r2, bool? isDefault26r2)
		{
			return isDefault25r2 ?? isDefault25r1 ?? isDefault26r2 ?? false;
		}

		/// <summary>
		/// Updates the per-user default view flags and the shared default view flag after a pivot view has been migrated to 26R2.
		/// </summary>
		public static (Dictionary<string, bool>, bool) UpdateDefaultViewFlags(string? newUsername, string? oldUsername,
			bool newIsDefault26r2, bool? oldIsDefault26r2, bool newIsShared26r2, bool? oldIsShared26r2,
			(Dictionary<string, bool>, bool) defaultViewsContext)
		{
			var (hasDefaultUserViewInNewUiByUsername, hasDefaultSharedViewInNewUi) = defaultViewsContext;
			hasDefaultUserViewInNewUiByUsername.ThrowOnNull(nameof(hasDefaultUserViewInNewUiByUsername));

			bool isNewView = oldIsShared26r2 == null;
			bool sharedFlagChanged = isNewView || newIsShared26r2 != oldIsShared26r2;
			// A view with a null or blank username is treated as shared even when its shared flag
			// is false.
			bool isSharedView = newIsShared26r2 || Str.IsNullOrWhiteSpace(newUsername);

			// The view moved to a different default slot, so the new slot is OR-ed and the old
			// slot is cleared if this view was its default.
			if (sharedFlagChanged || !newIsShared26r2 && !string.Equals(newUsername, oldUsername, StringComparison.OrdinalIgnoreCase))
			{
				if (isSharedView)
				{
					hasDefaultSharedViewInNewUi = newIsDefault26r2 | hasDefaultSharedViewInNewUi;

					if (!isNewView && oldIsDefault26r2 == true && !Str.IsNullOrWhiteSpace(oldUsername))
						hasDefaultUserViewInNewUiByUsername[oldUsername!] = false;
				}
				else
				{
					// Usernames are not null or blank here, because such views take the shared
					// branch.
					hasDefaultUserViewInNewUiByUsername.TryGetValue(newUsername!, out bool hasDefaultUserView);
					hasDefaultUserViewInNewUiByUsername[newUsername!] = newIsDefault26r2 | hasDefaultUserView;

					if (!isNewView && oldIsDefault26r2 == true)
					{
						if (oldIsShared26r2 == true || Str.IsNullOrWhiteSpace(oldUsername))
							hasDefaultSharedViewInNewUi = false;
						else
							hasDefaultUserViewInNewUiByUsername[oldUsername!] = false;
					}
				}
			}
			else
			{
				// Same slot and same default flag means there is nothing to update.
				if (newIsDefault26r2 == oldIsDefault26r2)
					return (hasDefaultUserViewInNewUiByUsername, hasDefaultSharedViewInNewUi);

				if (isSharedView)
					hasDefaultSharedViewInNewUi = newIsDefault26r2;
				else
					hasDefaultUserViewInNewUiByUsername[newUsername!] = newIsDefault26r2;
			}

			return (hasDefaultUserViewInNewUiByUsername, hasDefaultSharedViewInNewUi);
		}

		public static Guid GetPresentationIdForMigratedPivotViewIn26r2(Guid pivotTableNoteID)
			=> pivotTableNoteID;

		/// <summary>
		/// Returns <paramref name="viewId25r2"/>, otherwise <paramref name="filterID"/>, otherwise a new identifier.
		/// </summary>
		public static Guid GetNoteIdForNewPivotView(Guid? viewId25r2, Guid? filterID) => viewId25r2 ?? filterID ?? Guid.NewGuid();

		public static string? GetNameForPivotView26R2(string? filterName, string? pivotView26r2Name, string? pivotView25r2Name, string? pivotTableName, Guid? pivotTableNoteID)
		{
			// The first non-blank name wins. If every name is blank, the note ID text is used, and
			// the result is null only when that is null too.
			return filterName.NullIfWhitespace() ?? pivotView26r2Name.NullIfWhitespace() ?? pivotView25r2Name.NullIfWhitespace() ??
				pivotTableName.NullIfWhitespace() ?? pivotTableNoteID?.ToString();
		}

		/// <summary>
		/// Checks whether the pivot view data in 26R2 is the same as the data that the migration would write.
		/// </summary>
		public static bool NoChangesInPivotViewDataIn26r2(string? oldPivotViewNameIn26r2, string? newPivotViewName,
			string? oldUsernameIn26r2, string? newUsername, bool? oldIsSharedIn26r2, bool newIsShared, bool? oldIsDefaultIn26r2, bool newIsDefault,
			bool? isDefaultBeforeMigration, Guid? oldDefaultFilterIdForPivotViewIn26r2, Guid? defaultFilterIdForPivotView, Guid? oldRefNoteIdIn26r2, Guid newRefNoteId)
		{
			// Names are compared by exact case, but usernames ignore case.
			// isDefaultBeforeMigration must also equal the new flag for the data to count as
			// unchanged.
			return oldRefNoteIdIn26r2 == newRefNoteId && oldDefaultFilterIdForPivotViewIn26r2 == defaultFilterIdForPivotView &&
				oldIsSharedIn26r2 == newIsShared && oldIsDefaultIn26r2 == newIsDefault &&
				isDefaultBeforeMigration == newIsDefault && string.Equals(oldPivotViewNameIn26r2, newPivotViewName, StringComparison.Ordinal) &&
				string.Equals(oldUsernameIn26r2, newUsername, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns the default filter of the 26R2 pivot view, otherwise the default filter of the pivot table,
		/// otherwise the 25R1 pivot filter when it has active conditions.
		/// </summary>
		public static Guid? GetDefaultFilterIdForPivotView(Guid? defaultFilterIdFromPivotView26r2,
			Guid? defaultFilterIdFromPivotTable, Guid? filterIdFromPivotFilterFrom25r1, bool pivotFilterHasActiveConditions) =>
			defaultFilterIdFromPivotView26r2 ?? defaultFilterIdFromPivotTable ?? (pivotFilterHasActiveConditions ? filterIdFromPivotFilterFrom25r1 : null);
	}
}
