/*
 * Reshapes incoming rows to the destination layout by matching column names. TransformHeader maps
 * each destination position to either an incoming position or a default value, and returns the
 * destination columns as the new header. TransformRow builds a new array from that map, or returns
 * the row itself when the two layouts match one to one.
 */
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using System.Collections.Generic;
using System.Linq;
namespace JALMEFEN.BulkInsert.Provider.RowTransforms
{
	public class ColumnsMatchByName : IRowTransform
	{
		private int[] transformationMatrix;
		private object[] defaultValues;
		/// <summary>
		/// Map entries at or above this value point into defaultValues instead of the incoming row,
		/// so incoming positions must stay below it.
		/// </summary>
		private const int DEFAULTS_OFFSET = 100000;
		private readonly TableHeader destTableHeader;
		private readonly bool importCustomData;
		private readonly object noteIDflag = new object();
		private bool isIdentityTransform = true;

		public ColumnsMatchByName(bool ImportCustomData, TableHeader tableHeader)
		{
			this.importCustomData = ImportCustomData;
			this.destTableHeader = tableHeader;
		}

		public List<TableColumn> TransformHeader(List<TableColumn> incomingColumns)
		{
			transformationMatrix = Enumerable.Repeat(-1, destTableHeader.Columns.Count).ToArray();
			for (var i = 0; i < incomingColumns.Count; i++)
			{
				var col = incomingColumns[i];
				// Columns whose names begin with Usr stay unmatched unless importCustomData is
				// set.
				if (!col.Name.StartsWith("Usr", System.StringComparison.OrdinalIgnoreCase) || importCustomData)
				{
					var iDest = destTableHeader.IndexOfColumn(col.Name);
					if (iDest >= 0)
					{
						transformationMatrix[iDest] = i;
					}
				}
			}

			List<object> defaultValues = null;
			if (incomingColumns.Count != transformationMatrix.Length)
			{
				isIdentityTransform = false;
			}
			for (var i = 0; i < transformationMatrix.Length; i++)
			{
				if (transformationMatrix[i] != i)
				{
					isIdentityTransform = false;
				}

				if (transformationMatrix[i] < 0)
				{
					if (defaultValues == null)
					{
						defaultValues = new List<object>();
					}
					// Example: destination columns A,B,C and incoming columns B,A give the map
					// 1,0,-1. C then becomes 100000, and row b,a turns into a,b followed by C's
					// default.
					transformationMatrix[i] = defaultValues.Count + DEFAULTS_OFFSET;

					var column = destTableHeader.Columns[i];
					if (string.Equals(column.Name, "NoteID", System.StringComparison.OrdinalIgnoreCase) && column.SystemType == typeof(System.Guid))
					{
						// NoteID transformation will be done when transforming the row. 
						defaultValues.Add(noteIDflag);
					}
					else
					{
						defaultValues.Add(column.GetDefaultValue());
					}
				}
			}

			if (defaultValues != null)
			{
				this.defaultValues = defaultValues.ToArray();
			}
			return destTableHeader.Columns;
		}

		public object[] TransformRow(object[] row)
		{
			if (isIdentityTransform)
				return row;

			var result = new object[transformationMatrix.Length];
			for (var i = 0; i < result.Length; i++)
			{
				var ix = transformationMatrix[i];
				result[i] = ix < DEFAULTS_OFFSET ? row[ix] : defaultValues[ix - DEFAULTS_OFFSET];

				// The sentinel marks a missing Guid NoteID column, so each row gets its own
				// sequential Guid instead of one shared default.
				if (result[i] == noteIDflag)
				{
					result[i] = JALMEFEN.DbServices.SequentialGuid.Generate();

				}
			}

			return result;
		}
	}
}
