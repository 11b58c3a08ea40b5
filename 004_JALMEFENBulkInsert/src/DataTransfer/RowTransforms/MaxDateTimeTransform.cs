using JALMEFEN.BulkInsert.Provider.RowTransforms;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using System;
using System.Collections.Generic;

namespace JALMEFEN.BulkInsert.DataTransfer.RowTransforms
{
	/// <summary>
	/// This transform helps to select the maximum date among all rows, 
	/// which is needed for the optimization of chunk download in the replication.
	/// </summary>
	public class MaxDateTimeTransform : IRowTransform
	{
		/// <summary>
		/// Highest LastModifiedTimestamp value seen so far; stays DateTime.MinValue if the column
		/// is absent or every value is null.
		/// </summary>
		public DateTime maxModifiedTime = DateTime.MinValue;

		private int ixColumn = -1;

        public List<TableColumn> TransformHeader(List<TableColumn> original)
		{
			for (int i = 0; i < original.Count; i++)
			{
				var col = original[i];
				// Only the column that is both marked as a last-modified timestamp and matches the
				// second LastModifiedColumns entry is tracked; the first match wins.
				if (col.Role == ValrirexDb.ColumnRole.LastModifiedTimestamp &&
					col.Name.Equals(ValrirexDb.LastModifiedColumns[1], StringComparison.OrdinalIgnoreCase))
				{
					ixColumn = i;
					break;
				}
			}

			return original;
		}

		public object[] TransformRow(object[] row)
		{
			// Without a matching column, or for a null value, the row passes through unchanged.
			if (ixColumn < 0 || row[ixColumn] == null)
				return row;

			// This cast throws if the column holds anything other than a boxed DateTime.
			var dt = (DateTime)row[ixColumn];
			if (dt > maxModifiedTime)
				maxModifiedTime = dt;

			return row;
		}
	}
}
