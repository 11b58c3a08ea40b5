/*
 * Describes one pivot view that the migration will write to the database. It pairs the new-UI view
 * data with the pivot source data and the operation to run. Instances are built only through the
 * two factories. CreateInsertInfo fixes the operation to Insert with no old presentation ID.
 * CreateUpdateInfo fixes it to Update and requires the ID of the presentation being replaced.
 * IsDefaultBeforeMigration carries the default flag from before the migration, which may be
 * unknown (null).
 */
using System;

using JALMEFEN.Common;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
    internal class GridDataPresentationUpdateInfo
    {
        /// <summary>
        /// The constructor is private so that the operation and OldPresentationID stay consistent:
        /// Insert always has a null ID, and Update always has one.
        /// </summary>
        private GridDataPresentationUpdateInfo(
            GridDataPresentationData updatedOrInsertedPivotView26r2,
            PivotTableCombinedData pivotData,
            PivotGridViewDbOperation dbOperation,
            bool? isDefaultBeforeMigration,
            Guid? oldPresentationID)
        {
            UpdatedPivotView26r2 = updatedOrInsertedPivotView26r2.CheckIfNull(nameof(updatedOrInsertedPivotView26r2));
            PivotData = pivotData.CheckIfNull(nameof(pivotData));
            DbOperation = dbOperation;
            IsDefaultBeforeMigration = isDefaultBeforeMigration;
            OldPresentationID = oldPresentationID;
        }

        public GridDataPresentationData UpdatedPivotView26r2 { get; }
        public PivotTableCombinedData PivotData { get; }
        public PivotGridViewDbOperation DbOperation { get; }
        public bool? IsDefaultBeforeMigration { get; }
        public Guid? OldPresentationID { get; }

        public static GridDataPresentationUpdateInfo CreateInsertInfo(
            GridDataPresentationData insertedPivotView26r2,
            PivotTableCombinedData pivotData,
            bool? isDefaultBeforeMigration)
        {
            return new GridDataPresentationUpdateInfo(
                insertedPivotView26r2,
                pivotData,
                PivotGridViewDbOperation.Insert,
                isDefaultBeforeMigration,
                oldPresentationID: null);
        }

        /// <summary>
        /// oldPresentationID is non-nullable here, so an update can never be created without the ID
        /// of the row it targets.
        /// </summary>
        public static GridDataPresentationUpdateInfo CreateUpdateInfo(
            GridDataPresentationData updatedPivotView26r2,
            PivotTableCombinedData pivotData,
            bool? isDefaultBeforeMigration,
            Guid oldPresentationID)
        {
            return new GridDataPresentationUpdateInfo(
                updatedPivotView26r2,
                pivotData,
                PivotGridViewDbOperation.Update,
                isDefaultBeforeMigration,
                oldPresentationID);
        }
    }
}
