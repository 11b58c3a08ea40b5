/*
 * Turns a planned change to one pivot grid view into a single command on the GridDataPresentation
 * table. GenerateCommandToCreateOrUpdatePivotView26r2 picks the insert or update builder from the
 * requested operation. It returns null when there is nothing to do, so callers must skip null.
 * Both builders take their values from the upgraded view and the company mask from the pivot
 * table. Both also stamp the last-modified columns with the admin ID and Yaql.now().
 */
using JALMEFEN.Common;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
    internal static class MigrationDbCommandsGenerator
    {
        public static CommandBase GenerateCommandToCreateOrUpdatePivotView26r2(GridDataPresentationUpdateInfo viewUpdateInfo)
        {
            CommandBase cmd;

            // None and any value not listed both give null, because the default label falls into
            // the None case.
            switch (viewUpdateInfo.DbOperation)
            {
                case PivotGridViewDbOperation.Insert:
                    cmd = GetInsertCommandForPivotView26R2(viewUpdateInfo);
                    break;

                case PivotGridViewDbOperation.Update:
                    cmd = GetUpdateCommandForPivotView26R2(viewUpdateInfo);
                    break;

                default:
                case PivotGridViewDbOperation.None:
                    cmd = null;
                    break;
            }

            return cmd;
        }

        private static CmdInsert GetInsertCommandForPivotView26R2(GridDataPresentationUpdateInfo viewUpdateInfo)
        {
            GridDataPresentationData viewAfterUpgrade = viewUpdateInfo.UpdatedPivotView26r2;
            // Writes every column of the upgraded view plus the audit columns. CreatedByID comes
            // from the view and LastModifiedByID is the admin ID. Both screen ID columns get the
            // same fixed value, and both time columns come from Yaql.now(). CompanyMask is written
            // even when it is empty, unlike in the update.
            return new CmdInsert(Yaql.schemaTable("GridDataPresentation"))
                .AddColumnWithValue("CompanyID",
                    viewAfterUpgrade.CompanyID)
                .AddColumnWithValue("PresentationID",
                    viewAfterUpgrade.PresentationID)
                .AddColumnWithValue("ScreenID",
                    viewAfterUpgrade.ScreenID)
                .AddColumnWithValue("GraphViewName",
                    viewAfterUpgrade.GraphViewName)
                .AddColumnWithValue("Name",
                    viewAfterUpgrade.Name)
                .AddColumnWithValue("Type",
                    viewAfterUpgrade.Type)
                .AddColumnWithValue("IsShared",
                    viewAfterUpgrade.IsShared)
                .AddColumnWithValue("IsDefault",
                    viewAfterUpgrade.IsDefault)
                .AddColumnWithValue("NoteID",
                    viewAfterUpgrade.NoteID)
                .AddColumnWithValue("RefNoteID",
                    viewAfterUpgrade.RefNoteID)
                .AddColumnWithValue("FilterID",
                    viewAfterUpgrade.FilterID)
                .AddColumnWithValue("UserName",
                    viewAfterUpgrade.UserName)
                .AddColumnWithValue("CreatedByID",
                    viewAfterUpgrade.CreatedByID)
                .AddColumnWithValue("CreatedDateTime", Yaql.now())
                .AddColumnWithValue("CreatedByScreenID", "00000000")
                .AddColumnWithValue("LastModifiedByID", ValrirexDb.AdminGuid)
                .AddColumnWithValue("LastModifiedDateTime", Yaql.now())
                .AddColumnWithValue("LastModifiedByScreenID", "00000000")
                .AddColumnWithValue("CompanyMask", viewUpdateInfo.PivotData.PivotTable.CompanyMask);
        }

        private static CmdUpdate GetUpdateCommandForPivotView26R2(GridDataPresentationUpdateInfo viewUpdateInfo)
        {
            GridDataPresentationData viewAfterUpgrade = viewUpdateInfo.UpdatedPivotView26r2;
            var gridDataPresentationTable = Yaql.schemaTable("GridDataPresentation");

            // The row is found by the CompanyID of the upgraded view and by OldPresentationID, a
            // nullable value unwrapped by CheckIfNull for the Guid condition. ScreenID,
            // GraphViewName, Type, NoteID and the creation columns are left as they are.
            CmdUpdate cmd = new CmdUpdate(gridDataPresentationTable)
                .AddWhereConditionOnCompanyID(gridDataPresentationTable, viewAfterUpgrade.CompanyID)
                .AddWhereConditionOnPresentationID(gridDataPresentationTable, viewUpdateInfo.OldPresentationID.CheckIfNull())
                .set("Name", viewAfterUpgrade.Name)
                .set("IsShared", viewAfterUpgrade.IsShared)
                .set("IsDefault", viewAfterUpgrade.IsDefault)
                .set("FilterID", viewAfterUpgrade.FilterID)
                .set("UserName", viewAfterUpgrade.UserName)
                .set("RefNoteID", viewAfterUpgrade.RefNoteID)
                .set("LastModifiedByID", ValrirexDb.AdminGuid)
                .set("LastModifiedDateTime", Yaql.now())
                .set("LastModifiedByScreenID", "00000000");

            // A null or empty mask leaves the stored CompanyMask as it is instead of clearing it.
            if (!viewUpdateInfo.PivotData.PivotTable.CompanyMask.IsNullOrEmpty())
            {
                cmd = cmd.set("CompanyMask", viewUpdateInfo.PivotData.PivotTable.CompanyMask);
            }

            // The WHERE clause still matches the old ID, so a changed ID re-keys the same row. For
            // example, old ID A and new ID B give WHERE PresentationID = A and SET PresentationID
            // = B. Equal IDs add no assignment.
            if (viewUpdateInfo.OldPresentationID != viewAfterUpgrade.PresentationID)
            {
                cmd = cmd.set("PresentationID", viewAfterUpgrade.PresentationID);
            }

            return cmd;
        }

        /// <summary>
        /// Appends the condition to the command's WHERE clause and returns the command, so the
        /// calls can be chained.
        /// </summary>
        private static CmdUpdate AddWhereConditionOnCompanyID(this CmdUpdate updateCommand, YaqlSchemaTable gridDataPresentationTable, int companyID)
        {
            YaqlCondition condition = Yaql.eq(Yaql.column("CompanyID", gridDataPresentationTable.Name), companyID);
            return updateCommand.AppendWhereCondition(condition);
        }

        private static CmdUpdate AddWhereConditionOnPresentationID(this CmdUpdate updateCommand, YaqlSchemaTable gridDataPresentationTable, System.Guid viewID)
        {
            YaqlCondition condition = Yaql.eq(Yaql.column("PresentationID", gridDataPresentationTable.Name), viewID);
            return updateCommand.AppendWhereCondition(condition);
        }
    }
}
