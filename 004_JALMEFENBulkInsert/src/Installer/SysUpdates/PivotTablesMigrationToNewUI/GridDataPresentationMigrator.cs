/*
 * Builds the 26r2 grid data presentation inserts and updates for migrated pivot tables, then
 * settles which of those views end up default. The public entry point first turns each combined
 * record into an update info through create-or-update against the existing 26r2 record. Records
 * that need nothing are dropped, and records that fail are logged. The shared context records, per
 * user name and shared flag, whether a default view already exists in the new UI; both the
 * generation step and the later promotion pass read and write it. Because promotion runs only
 * after all records are generated, a view marked default during generation takes precedence over
 * one promoted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.Api;
using JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI.Data_26r2;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
    internal static class GridDataPresentationMigrator
    {
        /// <summary>
        /// Returns a new empty list for null or empty input, never null. Otherwise the returned
        /// list holds the generated infos, whose view data may have been switched to default in
        /// place by the loop below.
        /// </summary>
        public static List<GridDataPresentationUpdateInfo> CreateOrUpdatePivotGridDataPresentations(
            IReadOnlyCollection<PivotTableCombinedData> pivotTablesCombinedData,
            ScreenPivotViews26r2Context existingScreenViews26r2Context,
            MigrationErrorLogger logger)
        {
            if (pivotTablesCombinedData?.Count is null or 0)
            {
                return new List<GridDataPresentationUpdateInfo>();
            }

            List<GridDataPresentationUpdateInfo> generatedUpdateInfoList =
                GenerateMigrationInfosForGridDataPresentations(pivotTablesCombinedData, existingScreenViews26r2Context, logger);

            if (generatedUpdateInfoList.Count == 0)
            {
                return generatedUpdateInfoList;
            }

            foreach (GridDataPresentationUpdateInfo info in generatedUpdateInfoList)
            {
                GridDataPresentationData nViewData = info.UpdatedPivotView26r2;

                // Views already marked default during generation are left as they are; this pass
                // only promotes, it never demotes.
                if (nViewData.IsDefault)
                {
                    continue; //because 25r2-specified default filter or view will remain true at the end as in the beginning;
                }

                bool? wasDefaultBeforeMigration = info.IsDefaultBeforeMigration;
                // Both null and false skip, so only views known to have been default before
                // migration can be promoted.
                if (wasDefaultBeforeMigration is not true)
                {
                    continue; //because it was not default before migration
                }

                // The context is read fresh on each iteration, so it reflects promotions made
                // earlier in this same loop.
                bool alreadyExists = existingScreenViews26r2Context.HasDefaultViewInNewUI(nViewData.UserName, nViewData.IsShared);
                // Promotes the view only when its user name and shared group still has no default
                // in the new UI.
                if (wasDefaultBeforeMigration == true && alreadyExists == false)
                {
                    nViewData.IsDefault = true;
                    // Marking the group makes later entries of that group see an existing default,
                    // so only the first in list order is promoted. Example: two non-shared views
                    // of one user that were both default before migration; the first becomes
                    // default and the second stays false.
                    existingScreenViews26r2Context.SetViewGroupHasDefaultViewFlag(nViewData.UserName, nViewData.IsShared, hasDefaultView: true);
                }
            }

            return generatedUpdateInfoList;
        }

        /// <summary>
        /// Keeps list order equal to input order, which decides promotion order above. Each record
        /// runs in its own try, so one failure does not stop the rest; with a null logger the
        /// failure is dropped silently and that record gets no info.
        /// </summary>
        private static List<GridDataPresentationUpdateInfo> GenerateMigrationInfosForGridDataPresentations(
            IReadOnlyCollection<PivotTableCombinedData> pivotTablesCombinedData,
            ScreenPivotViews26r2Context existingScreenViews26r2Context,
            MigrationErrorLogger logger)
        {
            var generatedData = new List<GridDataPresentationUpdateInfo>(pivotTablesCombinedData.Count);
            foreach (PivotTableCombinedData combinedData in pivotTablesCombinedData)
            {
                try
                {
                    GridDataPresentationUpdateInfo presentationIdUpdateInfo =
                        CreateOrUpdatePivotView26r2(combinedData, existingScreenViews26r2Context);
                    if (presentationIdUpdateInfo != null)
                    {
                        generatedData.Add(presentationIdUpdateInfo);
                    }
                }
                catch (Exception exception)
                {
                    logger?.LogGridDataPresentationGenerationException(
                        combinedData,
                        exception,
                        erroredActionDescription: "generate \"GridDataPresentation\" record");
                }
            }

            return generatedData;
        }

        /// <summary>
        /// Returns null when the record needs no write. It computes the target user, shared and
        /// default values, then either builds a new record or edits the existing one.
        /// </summary>
        private static GridDataPresentationUpdateInfo CreateOrUpdatePivotView26r2(
            PivotTableCombinedData pivotTableCombinedData, ScreenPivotViews26r2Context existingScreenViews26r2Context)
        {
            // A 26r2 record with neither a 25r2 filter nor a 25r2 view has nothing to bring over,
            // so the context flags are left untouched too.
            if (pivotTableCombinedData.Filter == null
                && pivotTableCombinedData.PivotViewInfo25R2 == null
                && pivotTableCombinedData.PivotGridDataPresentation26R2 != null)
            {
                //Nothing migrated, don't trigger update
                return null;
            }

            bool? existingIsShared = pivotTableCombinedData.PivotGridDataPresentation26R2?.IsShared;
            bool newIsShared = pivotTableCombinedData.IsSharedPivotView();
            // Shared views are stored without a user name, so the default group for a shared view
            // is keyed by a null user name.
            string newUsername = newIsShared ? null : pivotTableCombinedData.Username;
            string existingUsername = pivotTableCombinedData.PivotGridDataPresentation26R2?.UserName;

            // This reads the context before this record's own flag update, so the outcome depends
            // on the order in which records are processed.
            bool hasDefaultViewInNewUI = existingScreenViews26r2Context.HasDefaultViewInNewUI(newUsername, newIsShared);

            bool? filterIsDefault_25r2 = pivotTableCombinedData.Filter?.IsDefault;
            bool? viewIsDefault_25r2 = pivotTableCombinedData.PivotViewInfo25R2?.PivotViewInfo.IsDefault;
            bool? viewIsDefault_26r2 = pivotTableCombinedData.PivotGridDataPresentation26R2?.IsDefault;

            //first time to check the default flag (recheck any default status when migrating again by this logic, no pre-existing flag considered):
            bool newIsDefault = MigrationUtils.IsDefaultPivotView(hasDefaultViewInNewUI, filterIsDefault_25r2, viewIsDefault_25r2, viewIsDefault_26r2,
                newUsername, existingUsername, newIsShared, existingIsShared);

            // This before-migration value is carried in the update info and drives the promotion
            // pass in the public method.
            bool? isDefaultExistingInDataset =
                MigrationUtils.ShouldConsiderPivotViewDefaultBeforeMigration26r2(filterIsDefault_25r2, viewIsDefault_25r2, viewIsDefault_26r2);

            GridDataPresentationUpdateInfo result;
            if (pivotTableCombinedData.PivotGridDataPresentation26R2 == null)
            {
                //it is new, need to generate new view191:
                result = CreateNewPivotView(pivotTableCombinedData, newIsShared, newIsDefault, newUsername, isDefaultExistingInDataset);
            }
            else
            {
                result = UpdateExistingPivotView(pivotTableCombinedData, newIsShared, newIsDefault, newUsername, isDefaultExistingInDataset);
            }

            // Runs even when the result is null (for example, an unchanged existing record), so
            // later records still see this record's default status in the context.
            existingScreenViews26r2Context.UpdateDefaultViewFlags(newUsername, existingUsername, newIsDefault, viewIsDefault_26r2, newIsShared, existingIsShared);

            return result;
        }

        /// <summary>
        /// The guard repeats the caller's branch condition, so this method can only create and
        /// never overwrite an existing 26r2 record.
        /// </summary>
        private static GridDataPresentationUpdateInfo CreateNewPivotView(PivotTableCombinedData pivotTableCombinedData,
            bool newIsShared, bool newIsDefault, string newUsername, bool? isDefaultBeforeMigration)
        {
            if (pivotTableCombinedData.PivotGridDataPresentation26R2 != null)
            {
                return null;
            }

            //In cases of CombinedData without an existing view191 in 26r2 first migration gets its own noteId in 26r2. The others get noteId from 25r2.
            Guid presentationIdIn26r2 =
                MigrationUtils.GetPresentationIdForMigratedPivotViewIn26r2(pivotTableCombinedData.PivotTableNoteID);

            // The note id comes from the 25r2 view id and the 25r2 filter id, either of which may
            // be null.
            Guid viewNoteId =
                MigrationUtils.GetNoteIdForNewPivotView(
                    pivotTableCombinedData.PivotViewInfo25R2?.PivotViewInfo.PivotViewId,
                    pivotTableCombinedData.Filter?.FilterID);

            // The arguments are positional after the named ones, so their order must match the
            // constructor. A record without a user id falls back to the admin guid.
            var newViewData = new GridDataPresentationData(
                pivotTableCombinedData.PivotTable.CompanyID,
                presentationId: presentationIdIn26r2,
                pivotTableCombinedData.PivotTable.ScreenID,
                viewNoteId: viewNoteId,
                PivotTablePreferences.Values.GiResultsViewName,
                pivotTableCombinedData.PivotName,
                PivotTablePreferences.Values.GridPresentationType_Pivot_PascalCase,
                newUsername,
                newIsShared,
                newIsDefault,
                pivotTableCombinedData.PivotTableNoteID,
                pivotTableCombinedData.GetDefaultFilterIdForPivotView(),
                pivotTableCombinedData.UserID ?? ValrirexDb.AdminGuid);

            // Attaches the generated view to the combined data so later steps that use this record
            // can reach the new 26r2 view.
            pivotTableCombinedData.AddGeneratedPivotView26r2(newViewData);

            return GridDataPresentationUpdateInfo.CreateInsertInfo(newViewData, pivotTableCombinedData, isDefaultBeforeMigration);
        }

        /// <summary>
        /// Edits the existing 26r2 record object in place and returns null when the comparison
        /// finds nothing to change.
        /// </summary>
        private static GridDataPresentationUpdateInfo UpdateExistingPivotView(PivotTableCombinedData pivotTableCombinedData,
            bool newIsShared, bool newIsDefault, string newUsername, bool? isDefaultBeforeMigration)
        {
            if (pivotTableCombinedData.PivotGridDataPresentation26R2 == null)
            {
                return null;
            }

            var viewData = pivotTableCombinedData.PivotGridDataPresentation26R2;
            Guid? defaultFilterIdForPivotView = pivotTableCombinedData.GetDefaultFilterIdForPivotView();
            // The target presentation id is derived from the pivot table note id, so it can differ
            // from the stored one and change the record's primary key.
            Guid newPresentationID = MigrationUtils.GetPresentationIdForMigratedPivotViewIn26r2(pivotTableCombinedData.PivotTableNoteID);

            // The old id is kept so the update info can locate the row by the key it had before
            // the change.
            Guid viewDataIdBeforeChanging = viewData.PresentationID;
            if (NoChangesInViewData(pivotTableCombinedData, newPresentationID, newIsShared, newIsDefault, isDefaultBeforeMigration, newUsername, defaultFilterIdForPivotView))
            {
                return null;
            }

            viewData.PresentationID = newPresentationID;
            viewData.RefNoteID = pivotTableCombinedData.PivotTableNoteID;
            viewData.Name = pivotTableCombinedData.PivotName;
            viewData.IsShared = newIsShared;
            viewData.IsDefault = newIsDefault;
            viewData.UserName = newUsername;
            viewData.FilterID = defaultFilterIdForPivotView;

            return GridDataPresentationUpdateInfo.CreateUpdateInfo(
                viewData, pivotTableCombinedData, isDefaultBeforeMigration,
                primaryKeyIdBeforeChange: viewDataIdBeforeChanging);
        }

        /// <summary>
        /// Returns true only when the existing record keeps its presentation id and the
        /// field-by-field comparison reports no differences.
        /// </summary>
        private static bool NoChangesInViewData(PivotTableCombinedData pivotTableCombinedData, Guid newPresentationID,
            bool newIsShared, bool newIsDefault, bool? isDefaultBeforeMigration, string newUsername, Guid? defaultFilterIdForPivotView)
        {
            var existingViewData = pivotTableCombinedData.PivotGridDataPresentation26R2;
            if (existingViewData?.WasDataCorrectionAppliedToRecord == true)
            {
                //If there is an existing 26r2 record that was already updated by data correction (from 25r2 scripts)
                //before performing migration (with possibly changed filterId and gridSerializationID),
                //the following comparisons may provide inaccurate results, leading to missing updates of the record.
                //Example: a 25r2 View191 record with 25r2 GridSerializationID = 100 and FilterID = filter-25R2 3x migrated with different defaultFilters
                //first migration: filterId source --> filter 1-26r2; gridSerializationId 100-->100, value 100, grsID_25r2 has been removed during migration,
                //second migration: filterId changed ---> filter 2-26r2; gridSerializationId 100-->103, value 100, grsID_25r2 has been removed during migration,
                //third migration: filterId stay as is ---> filter 2-26r2; gridSerializationId 100-->103, value 100, grsID_25r2 has been removed during migration,
                //if only comparisons are made, nothing will be changed for the 3rd migration.
                //So, wasDataCorrectionAppliedToRecord prevents falsy calculation of updates.
                return false;
            }

            // A different presentation id means the key itself changes, so the record always
            // counts as changed.
            if (existingViewData is not null && existingViewData.PresentationID == newPresentationID) //otherwise the new data will be inserted
            {
                return MigrationUtils.NoChangesInPivotViewDataIn26r2(
                    existingViewData?.Name,
                    pivotTableCombinedData.PivotName,
                    existingViewData?.UserName,
                    newUsername,
                    existingViewData?.IsShared,
                    newIsShared,
                    existingViewData?.IsDefault, //it is recalculated in default flags logic, but here must be initially compared
                    newIsDefault,
                    isDefaultBeforeMigration,
                    filterIdBeforeMigration: existingViewData?.FilterID,
                    defaultFilterIdForPivotView,
                    existingViewData?.RefNoteID,
                    pivotTableCombinedData.PivotTableNoteID);
            }

            // Reached when there is no existing record or its presentation id differs, and both
            // cases need a write.
            return false;
        }
    }
}
