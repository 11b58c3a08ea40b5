/*
 * Adds missing Usr-prefixed columns to the destination before any row is copied. When it sees the
 * incoming header, it creates each such column that the destination header lacks, runs all the
 * create commands in one call, and reports the table name through the callback. It then returns
 * false, so it is never consulted per row.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.BulkInsert.Provider.TransferTriggers
{
    public class CreateColumnsTrigger : ITransferTrigger
    {
        private readonly TableHeader tableHeader;
        private readonly PointDbmsBase point;
        private readonly Action<string> fnCallBackOnAlterTable;

        public CreateColumnsTrigger(TableHeader tableHeader, PointDbmsBase pointToAddColumns, Action<string> fnCallBackOnAlterTable)
        {
            this.tableHeader = tableHeader;
            this.point = pointToAddColumns;
            this.fnCallBackOnAlterTable = fnCallBackOnAlterTable;
        }

        public bool WillTransformHeader(List<TableColumn> headerFromZip)
        {
            List<CommandBase> createCommands = null;

            foreach (var col in headerFromZip)
            {
                if (col.Name.StartsWith("Usr", StringComparison.OrdinalIgnoreCase))
                {
                    if (tableHeader.IndexOfColumn(col.Name) < 0)
                    {
                        createCommands ??= new List<CommandBase>();
                        createCommands.Add(new CmdColumnCreate(tableHeader, point.DbmsVersion)
                        {
                            definition = col
                        });
                        // Adding the column to the header right away means a repeated incoming
                        // name finds it on the next check, so it is created only once. The
                        // TableHeader object passed to the constructor is itself changed.
                        tableHeader.Columns.Add(col);
                    }
                }
            }

            if (createCommands != null)
            {
                // Skipped when nothing is missing, so the callback fires only after columns were
                // actually added.
                point.executeCommands(createCommands, new ExecutionContext(null), false);
                fnCallBackOnAlterTable(tableHeader.Name);
            }


            return false;
        }

        public TransferTriggerDecision MakeDecisionForRow(object[] row)
        {
            return TransferTriggerDecision.Continue;
        }
    }
}
