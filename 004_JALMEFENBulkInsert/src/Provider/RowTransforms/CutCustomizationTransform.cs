/*
 * Drops every column that isUserObject reports as a user object. The header pass keeps the other
 * columns and their original positions, and each row is copied into a shorter new array in that
 * order. Example: keeping positions 0 and 2 turns x,y,z into x,z.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert.Provider.RowTransforms
{
    public class CutCustomizationTransform : IRowTransform
	{
		private int[] ixToKeep;

        public List<TableColumn> TransformHeader(List<TableColumn> original)
        {
			var toKeep = new List<TableColumn>();
			var ixToKeep = new List<int>();

            for (var i = 0; i < original.Count; i++)
            {
				var col = original[i];
				if (!col.isUserObject())
                {
					ixToKeep.Add(i);
					toKeep.Add(col);
				}
			}

			this.ixToKeep = ixToKeep.ToArray();

			return toKeep;
        }

        public object[] TransformRow(object[] row)
        {
			var result = new object[ixToKeep.Length];
			var position = 0;

			foreach (var i in ixToKeep)
				result[position++] = row[i];

			return result;
        }
    }
}
