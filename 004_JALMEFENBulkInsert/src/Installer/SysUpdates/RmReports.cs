/*
 * Builds, but does not run, the DDL commands that convert the identity column of the RMStyle table
 * to a GUID column. The identity column's definition is rewritten as nullable, without a default,
 * under the name "old" plus its name. A nullable uniqueidentifier column with a sequential default
 * is then created under the original name. A "Company" prefixed identity column is dropped first,
 * and the column named after the prefix is used instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates
{
    public static class RmReports
    {
        private const string StyleTable = "RMStyle";
        private const string DataSourceTable = "RMDataSource";
        public static List<CommandBase> ConvertMasterDataToGuid(PointDbmsBase point)
        {
            List<CommandBase> res = new ();

            TableHeader style = point.Schema.GetTable(StyleTable);
            TableHeader dataSource = point.Schema.GetTable(DataSourceTable);
            // Only the first identity column is converted; with none, the returned list is empty.
            var IdColumn = style.Columns.FirstOrDefault(c => c.Identity);

            if (IdColumn != null)
            {
                if (IdColumn.Name.StartsWith("Company", StringComparison.OrdinalIgnoreCase))//This version of bulkinsert is needed for 26r2. The style.Identity column could be named "CompanyID26r2".
                {// If so, the column has to be dropped and then recreated with the new name.
                    res.Add(new CmdColumnDrop { Name = IdColumn.Name, TableName = style.Name });
                    // For example, "CompanyID26r2" becomes "ID26r2", and that column of the style
                    // table is the one converted from here on.
                    IdColumn = style.getColumnByName(IdColumn.Name.Substring(7)); // length of the string "Company" == 7
                }

                var oldColumn = TableColumn.copyOf(IdColumn, "old" + IdColumn.Name);
                oldColumn.IsNullable = true;
                oldColumn.Default.Type = DefaultValueType.None;
                // The alter targets the current column name with the "old" prefixed definition,
                // and it is queued before the create that reuses that name.
                res.Add(new CmdColumnAlter { ColumnName = IdColumn.Name, TableName = style.Name, definition = oldColumn });

                // This copy keeps the original column name, so the new GUID column takes the
                // identity column's place.
                var guidColumn = TableColumn.copyOf(IdColumn);
                guidColumn.Type = System.Data.SqlDbType.UniqueIdentifier;
                guidColumn.Default.Type = DefaultValueType.SequentialId;
                guidColumn.IsNullable = true;
                res.Add(new CmdColumnCreate(style, point.DbmsVersion) { definition = guidColumn });
            }

            return res;
        }

        public static List<CommandBase> ConvertReferrerDataToGuid(PointDbmsBase point)
        {
            List<CommandBase> res = new();

            return res;
        }
    }
}
