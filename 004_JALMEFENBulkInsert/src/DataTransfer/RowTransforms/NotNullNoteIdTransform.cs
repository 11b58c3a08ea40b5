/*
 * Fills in a missing NoteID: after the header pass finds the NoteID column, each row with a null
 * value there gets a fresh random Guid, written into the same array.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.BulkInsert.Provider.RowTransforms;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert.DataTransfer.RowTransforms
{
    internal class NotNullNoteIdTransform : IRowTransform
    {
        private int ixNoteId = -1;

        public List<TableColumn> TransformHeader(List<TableColumn> original)
        {
            this.ixNoteId = TableHeader.IndexOfColumn(original, "NoteID");
            return original;
        }

        public object[] TransformRow(object[] row)
        {
            // The index stays -1 when the header has no NoteID, so rows pass through untouched.
            if (this.ixNoteId >= 0 && row[this.ixNoteId] == null)
            {
                row[this.ixNoteId] = Guid.NewGuid();
            }

            return row;
        }
    }

}
