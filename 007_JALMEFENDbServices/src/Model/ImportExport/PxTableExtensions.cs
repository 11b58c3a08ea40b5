/*
 * Compares and joins in-memory row arrays by column position. Each matcher takes index arrays that
 * pick key columns from two rows and compares the values pairwise. FindRowWithKey and rowsEqual
 * apply the same null and PxDataReference rules. On these rest a first-match lookup by primary
 * key, an inner-join selection that can use an index set, an existence test, and an anti-join
 * against a second table.
 */
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.DataSet;

namespace JALMEFEN.DbServices.Model.ImportExport
{
	using System;

	public static class PxTableExtensions
	{
		public const string Company = "Company";

		/// <summary>
		/// Linear scan that returns the first row whose primary key matches otherRow at theirKey,
		/// or null.
		/// </summary>
		public static object[] FindRowWithKey(this PxDataRows table, object[] otherRow, int[] theirKey)
		{
			int cols = theirKey.Length;
			int[] ourKey = table.GetPrimaryKeyIndices();
			if (cols != ourKey.Length)
			{
				throw new InvalidOperationException("Table has different number of key columns compared to the row passed");
			}

			foreach (var row in table.Rows)
			{
				bool ok = true;
				for (var c = 0; c < cols; c++)
				{
					var val1 = row[ourKey[c]];
					var val2 = otherRow[theirKey[c]];

					// Two nulls match and a single null does not. Otherwise a PxDataReference on
					// either side decides through its own Equals, and plain values use boxed
					// Equals, so int 5 and long 5 differ.
					if (
						!(
							val1 != null && val2 != null
								? val1 is PxDataReference
									? val1.Equals(val2)
									: val2.Equals(val1)
								: val2 == val1
						)
					)
					{
						ok = false;
						break;
					}
				}

				if (ok)
				{
					return row;
				}
			}
			return null;
		}
		
		public static List<object[]> SelectRowsInnerJoined(this PxDataRows table, int[] ourProjection, object[] rowBeingJoined, int[] joinedProjection, OnDemandIndexSet outerIndices)
		{
			if(joinedProjection.Length != ourProjection.Length)
				throw new InvalidOperationException("Projections have different number of key columns compared to the row passed");

			var results = new List<object[]>();
			// Without an index set every row is scanned; with one, a null result yields an empty
			// list.
			if (outerIndices == null)
			{
				foreach (object[] row in table.Rows)
				{
					if (rowsEqual(row, ourProjection, rowBeingJoined, joinedProjection))
						results.Add(row);
				}
			}
			else
			{
				var found = outerIndices.FindRowsMatching(ourProjection, rowBeingJoined, joinedProjection);
				if (found != null)
					results.AddRange(found);
			}
			return results;
		}

		public static bool ExistRowsInnerJoined(this PxDataRows table, int[] ourProjection, object[] rowBeingJoined, int[] joinedProjection)
		{
			if (joinedProjection.Length != ourProjection.Length)
				throw new InvalidOperationException("Projections have different number of key columns compared to the row passed");

			return table.Rows.Any(row => rowsEqual(row, ourProjection, rowBeingJoined, joinedProjection));
		}

		
		public static bool rowsEqual(object[] row1, int[] r1_indices, object[] row2, int[] r2_indices)
		{
			// The loop length comes from r2_indices, and callers check that both arrays are
			// equally long; empty arrays match any pair of rows.
			for (var c = 0; c < r2_indices.Length; c++)
			{
				var val1 = row1[r1_indices[c]];
				var val2 = row2[r2_indices[c]];

				if (!(
					val1 != null && val2 != null
						? val1 is PxDataReference
							? val1.Equals(val2)
							: val2.Equals(val1)
						: val2 == val1
					))
				{
					return false;
				}
			}

			return true;
		}

		public static PxDataProjection GetRowsExceptJoinedIntoOtherTable(this PxDataRows table,
			IEnumerable<string> columnNames, PxDataTable pxSecondTable)
		{
			// Column i of this table is compared with the i-th named column of the second table,
			// so columnNames needs one name per column, in order, or ExistRowsInnerJoined throws.
			// With columns (X,Y) and names {A,B}, a row is dropped when some second-table row has
			// A = X and B = Y.
			var secondLinkProjection = pxSecondTable.GetIndicesForProjection(columnNames);
			var seq = new int[table.Columns.Count];
			for (var i = 0; i < seq.Length; i++)
				seq[i] = i;

			// The Where is deferred, so the join test runs as the projection enumerates its rows.
			return new PxDataProjection(table, table.Rows.Where(row => !pxSecondTable.ExistRowsInnerJoined(secondLinkProjection, row, seq)));
		}
		
	}
}
