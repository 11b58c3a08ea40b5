/*
 * Sets several named columns to fixed values: the header pass resolves each name to a position,
 * and each row gets the values written into the same array.
 */
using JALMEFEN.DbServices.Model.Entities;
using System.Collections.Generic;

namespace JALMEFEN.BulkInsert.Provider.RowTransforms
{
    public class AssignMultipleColumns : IRowTransform
    {
        /// <summary>
        /// Pairs a target column name with the constant to write and with its position, which
        /// TransformHeader fills in.
        /// </summary>
        protected class Column
        {
            public string Name;
            public int Index;
            public object Value;
        }

        protected List<Column> _columns = new List<Column>();

        public AssignMultipleColumns(Dictionary<string, object> columns)
		{
            foreach (var col in columns)
			{
                _columns.Add(new Column() { Name = col.Key, Value = col.Value });
            }
        }
        public virtual List<TableColumn> TransformHeader(List<TableColumn> original)
        {
            foreach (var col in _columns)
			{
                col.Index = TableHeader.IndexOfColumn(original, col.Name);
            }

            return original;
        }

        public virtual object[] TransformRow(object[] row)
        {
            foreach (var col in _columns)
            {
                // Names not found in the header keep a negative index and are skipped.
                if (col.Index >= 0)
                    row[col.Index] = col.Value;
            }

            return row;
        }
    }
}
