/*
 * Tracks, for one screen, whether the new UI already has a default shared pivot view and, for each
 * user name, whether that user has a default personal view. The constructor derives these flags
 * from the screen's existing views. Callers then query HasDefaultViewInNewUI and report changes
 * through UpdateDefaultViewFlags or SetViewGroupHasDefaultViewFlag, so that later queries see the
 * new state. Queries and updates treat a blank user name like a shared view. User names are
 * compared ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JALMEFEN.Common;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
    /// <summary>
    /// Contains PivotView26r2 entities (CompanyID is the same for all of them)
    /// for a single screen (ScreenID is the same for all of them).
    /// </summary>
    internal class ScreenPivotViews26r2Context
    {
        #region Private fields

        private readonly CompanyPivotsMigrationContext _companyPivotsMigrationContext;
        private readonly List<GridDataPresentationData> _screenPivotViews26r2;
        /// <summary>
        /// Maps each user name, ignoring case, to whether at least one of that user's views is
        /// default. A missing key means no view has been recorded for that user.
        /// </summary>
        private readonly Dictionary<string, bool> _hasDefaultUserViewInNewUiByUsername;

        #endregion

        public ScreenPivotViews26r2Context(
            CompanyPivotsMigrationContext companyPivotsMigrationContext,
            string screenID,
            IEnumerable<GridDataPresentationData> screenPivotViews26r2)
        {
            ScreenID = screenID.CheckIfNullOrWhiteSpace(nameof(screenID));
            _companyPivotsMigrationContext = companyPivotsMigrationContext.CheckIfNull(nameof(companyPivotsMigrationContext));

            // A null sequence becomes an empty list, and the input is copied so later changes to
            // the source do not affect the flags.
            _screenPivotViews26r2 = screenPivotViews26r2?.ToList() ?? [];
            if (_screenPivotViews26r2.Count > 0)
            {
                // A lookup returns an empty sequence for a missing key, so both groups are usable
                // even when all views are shared or all are personal.
                ILookup<bool, GridDataPresentationData> viewsByIsSharedFlag = _screenPivotViews26r2.ToLookup(view => view.IsShared);
                IEnumerable<GridDataPresentationData> sharedViews26r2 = viewsByIsSharedFlag[true];
                IEnumerable<GridDataPresentationData> userViews26r2 = viewsByIsSharedFlag[false];

                HasDefaultSharedViewInNewUI = sharedViews26r2.Any(view => view.IsDefault);
                // Non-shared views with a blank user name are dropped, so they affect neither
                // flag. For example, non-default "admin" and default "Admin" views merge into one
                // key with the value true.
                _hasDefaultUserViewInNewUiByUsername = userViews26r2
                    .Where(view => !view.UserName.IsNullOrWhiteSpace())
                    .GroupBy(view => view.UserName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Any(view => view.IsDefault),
                        StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                // The empty dictionary uses the same case-insensitive comparer, so later lookups
                // and inserts behave as they do on the other path.
                _hasDefaultUserViewInNewUiByUsername = new(StringComparer.OrdinalIgnoreCase);
                HasDefaultSharedViewInNewUI = false;
            }
        }

        public string ScreenID { get; }

        private bool HasDefaultSharedViewInNewUI { get; set; }

        public bool HasDefaultViewInNewUI(string? newUsername, bool newIsSharedValue)
        {
            if (newIsSharedValue || newUsername.IsNullOrWhiteSpace())
            {
                return HasDefaultSharedViewInNewUI;
            }

            // A user with no recorded views has no default view yet, so the method answers false.
            if (!_hasDefaultUserViewInNewUiByUsername.TryGetValue(newUsername, out bool hasDefaultView))
            {
                return false;
            }

            return hasDefaultView;
        }

        public void UpdateDefaultViewFlags(
            string? newUsername,
            string? oldUsername,
            bool newIsDefault26r2,
            bool? oldIsDefault26r2,
            bool newIsShared26r2,
            bool? oldIsShared26r2)
        {
            // The current dictionary and shared flag are handed over as a tuple. The returned
            // shared flag is written back so the next HasDefaultViewInNewUI call sees it.
            var (updatedUserHasDefaultViewFlags, newSharedHasDefaultViewFlag) = MigrationUtils.UpdateDefaultViewFlags(
                newUsername,
                oldUsername,
                newIsDefault26r2,
                oldIsDefault26r2,
                newIsShared26r2,
                oldIsShared26r2,
                (_hasDefaultUserViewInNewUiByUsername, HasDefaultSharedViewInNewUI));
            HasDefaultSharedViewInNewUI = newSharedHasDefaultViewFlag;
        }

        public void SetViewGroupHasDefaultViewFlag(string? username, bool? isShared, bool newHasDefaultViewValue)
        {
            // A null isShared with a non-blank user name counts as a personal view. A true
            // isShared or a blank name sets the shared flag instead.
            if (isShared == true || username.IsNullOrWhiteSpace())
            {
                HasDefaultSharedViewInNewUI = newHasDefaultViewValue;
            }
            else
            {
                // The indexer adds or overwrites the entry, so a user first seen here gets a new
                // key.
                _hasDefaultUserViewInNewUiByUsername[username] = newHasDefaultViewValue;
            }
        }
    }
}
