/*
 * Skips rows whose named column, turned into a string, begins with a given prefix. Null values
 * pass, and a header without the column leaves the trigger inactive.
 */
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using System;
using System.Collections.Generic;

namespace JALMEFEN.BulkInsert.Provider
{
    public class TransferTriggerOnValueStartsWith : ITransferTrigger
    {
        private string _columnName;

        private string _valueStartWith;

        private int _columnIndex = -1;

        public TransferTriggerOnValueStartsWith(string columnName, string valueStartWith)
        {
            _columnName = columnName;
            _valueStartWith = valueStartWith;
        }
        public bool WillTransformHeader(List<TableColumn> header)
        {
            _columnIndex = PxDataRows.IndexOfColumn(header, _columnName);
            return _columnIndex >= 0;
        }

        public TransferTriggerDecision MakeDecisionForRow(object[] row)
        {
            // StartsWith(string) compares using the current culture. Example: the prefix AB skips
            // ABC but keeps XAB. An empty prefix skips every non-null value.
            if (row[_columnIndex] == null || !row[_columnIndex].ToString().StartsWith(_valueStartWith))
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
