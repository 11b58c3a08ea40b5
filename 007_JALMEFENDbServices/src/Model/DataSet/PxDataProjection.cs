using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Model.DataSet
{
	/// <summary>
	/// In-memory row set over a subset of columns; indexColumns gives the key positions within this
	/// projection's own columns, or null when the key is not fully projected.
	/// </summary>
	public class PxDataProjection : PxDataRows
	{
		private readonly string name;
		private readonly List<TableColumn> columns = new List<TableColumn>();
		private readonly List<object[]> _rows = new List<object[]>();
		public readonly int[] indexColumns;
		/// <summary>
		/// Holds RowProjectionToString keys of loaded rows; filled only when UseIndex is switched
		/// on.
		/// </summary>
		private HashSet<string> index;

		private bool useIndex;
		public bool UseIndex
		{
			get => useIndex;
			set
			{
				if (value == useIndex)
					return;
				// Turning the index on rebuilds it from the current rows, so rows added while it
				// was off are still caught as duplicates.
				if (!useIndex & value)
				{
					buildIndex();
				}
				useIndex = value;
			}
		}

		private void buildIndex()
		{
			if (index == null)
			{
				index = new HashSet<string>();
			}
			else
			{
				index.Clear();
			}
			foreach (var row in _rows)
			{
				index.Add(RowProjectionToString(row));
			}
		}

		public PxDataProjection(string name, int[] indexCols)
		{
			this.name = name;
			this.indexColumns = indexCols;
		}

		/// <summary>
		/// Shares the header's column list instance rather than copying it, so adding columns here
		/// also changes the header.
		/// </summary>
		public PxDataProjection(PxDataRows header, IEnumerable<object[]> rows)
		{
			name = header.Name;
			columns = header.Columns;
			_rows.AddRange(rows);
			indexColumns = header.GetPrimaryKeyIndices();
		}

		public override string ToString()
		{
			return $"PxDataProjection `{Name}` [{string.Join(",", Columns.Select((c) => c.Name))}], Rows loaded: {Rows.Count()}";
		}
		public override List<TableColumn> Columns => columns;

		public override IEnumerable<object[]> Rows => _rows;

		public override string Name => name;

		protected override int GetIndexOfIntersection(object[] row)
		{
			if (indexColumns == null)
				return -1;
			// Linear scan comparing key columns with Equals; a null key value in an existing row
			// throws here.
			return Rows.Any(existingRow => indexColumns.All(t => existingRow[t].Equals(row[t]))) ? 0 : -1;
		}

		public override int[] GetPrimaryKeyIndices() => indexColumns;

		public override IEnumerable<int[]> GetUniqueColumnPositions()
		{
			yield return indexColumns;
		}


		public override int AddRows(IEnumerable<object[]> existingRows)
		{
			int nAdded = 0;
			// Only the enumerable's hash is folded in, not each row's, so two calls with the same
			// sequence object cancel each other out.
			rowSetTimestamp ^= existingRows.GetHashCode();
			foreach (var row in existingRows)
			{
				_rows.Add(row);
				nAdded++;
			}

			return nAdded;
		}

		public int AddRowsSkipDuplicates(IEnumerable<object[]> existingRows)
		{
			int total = 0;
			rowSetTimestamp ^= existingRows.GetHashCode();
			foreach (var row in existingRows)
			{
				// Keys are compared as strings, so values with equal text (e.g. 1 and "1") count
				// as duplicates; with UseIndex off nothing is skipped.
				var hash = RowProjectionToString(row);
				if (useIndex && index.Contains(hash))
					continue;

				_rows.Add(row);
				if (useIndex)
					index.Add(hash);
				total++;
			}
			return total;
		}

		public override void AddRow(object[] row)
		{
			_rows.Add(row);
			rowSetTimestamp ^= row.GetHashCode();
		}

		public void RemoveWhere(Func<object[], bool> func)
		{
			// Walks backwards so RemoveAt does not shift rows not yet tested.
			for (var i = _rows.Count - 1; i >= 0; i--)
			{
				if (func(_rows[i]))
				{
					rowSetTimestamp ^= _rows[i].GetHashCode();
					_rows.RemoveAt(i);
				}
			}
		}

		internal IEnumerable<PxDataProjection> SplitIntoParts(int pageSize)
		{
			// Fewer rows than a page returns this same instance, not a copy.
			if (_rows.Count < pageSize)
				yield return this;
			else
			{
				// Ceiling division, e.g. 250 rows with pageSize 100 gives 3 parts of 100, 100 and
				// 50.
				var nParts = (_rows.Count - 1) / pageSize + 1;

				for (int iP = 0; iP < nParts; iP++)
				{
					yield return new PxDataProjection(this, _rows.Skip(iP * pageSize).Take(pageSize));
				}
			}
		}
		public override void Clear()
		{
			_rows.Clear();
		}
	}
}
