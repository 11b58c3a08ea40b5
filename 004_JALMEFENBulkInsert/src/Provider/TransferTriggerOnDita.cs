/*
 * Skips rows whose named column holds a given short value; a table without that column makes the
 * trigger inactive.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert.Provider
{
    public class TransferTriggerOnDita : ITransferTrigger
    {
        private string _columnName;

        private short _value;

        private int _columnIndex = -1;

        public TransferTriggerOnDita(string columnName, short value)
        {
            _columnName = columnName;
            _value = value;
        }
        public bool WillTransformHeader(List<TableColumn> header)
        {
            _columnIndex = PxDataRows.IndexOfColumn(header, _columnName);
            return _columnIndex >= 0;
        }

        /// <summary>
        /// Relies on the caller using it only when WillTransformHeader returned true; otherwise the
        /// index is -1.
        /// </summary>
        public TransferTriggerDecision MakeDecisionForRow(object[] row)
        {
            // short.Equals matches only a boxed short, so the same number boxed as an int does not
            // skip the row.
            if (!_value.Equals(row[_columnIndex]))
            {
                return TransferTriggerDecision.Continue;
            }
            else
            {
                return TransferTriggerDecision.SkipToNextRow;
            }
        }

    }
}
