/*
 * An in-memory table that keeps its rows in a list and, beside it, one hash set for each unique or
 * primary-key index in its header, each comparing rows only on that index's columns. Adds put the
 * row into every set and XOR its hash into rowSetTimestamp. Deletes take it out of the sets and
 * XOR again, so the timestamp follows the current row references. AddRowSkipIfDuplicate uses the
 * sets to reject a row whose key already exists under any index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;
#nullable enable

namespace JALMEFEN.DbServices.Model.DataSet
{
    public class PxDataTable : PxDataRows
    {
        public readonly IList<int[]> UniqueIndexColumnPositions;
        /// <summary>
        /// Parallel to UniqueIndexColumnPositions: set i compares on the column positions at entry
        /// i.
        /// </summary>
        public readonly IList<HashSet<object[]>> Indices;
        /// <summary>
        /// Position of the primary key set within Indices; it stays -1 when the header has none,
        /// and GetPrimaryKeyIndices then throws.
        /// </summary>
        public readonly int posPrimaryKey = -1;
        public readonly TableHeader Header;

        private readonly List<object[]> _rows = new List<object[]>();

        public override string Name => Header.Name;

        public override List<TableColumn> Columns => Header.Columns;

        public override IEnumerable<object[]> Rows => _rows;

        public PxDataTable(TableHeader table, IEnumerable<object[]>? list = null)
        {
            this.Header = table;
            var indices = new List<int[]>();
            // Read-only wrappers over local lists that are filled below, so the constructor builds
            // them while callers cannot change them.
            this.UniqueIndexColumnPositions = new System.Collections.ObjectModel.ReadOnlyCollection<int[]>(indices);
            var sets = new List<HashSet<object[]>>();
            this.Indices = new System.Collections.ObjectModel.ReadOnlyCollection<HashSet<object[]>>(sets);
            foreach (var index in this.Header.Indices.Where(x => x.IsUnique || x.IsPrimaryKey))
            {
                if (index.IsPrimaryKey)
                {
                    this.posPrimaryKey = sets.Count;
                }

                // Column numbers are looked up with the flag true first and, if that gives none,
                // with false.
                var toColumnNumbers = index.ToColumnNumbers(table.Columns, true);
                if (toColumnNumbers.Length == 0)
                {
                    toColumnNumbers = index.ToColumnNumbers(table.Columns, false);
                }

                sets.Add(new HashSet<object[]>(new PxEqualityComparer(toColumnNumbers)));
                indices.Add(toColumnNumbers);
            }

            if (list != null)
            {
                // Rows passed to the constructor go into the index sets and the timestamp, so
                // duplicate checks see them.
                this.AddRows(list);
            }
        }

        public override string ToString()
        {
            return $"PxDataTable [{Name}], Rows loaded: {Rows.Count()}";
        }

        public override int[] GetPrimaryKeyIndices()
        {
            if (this.posPrimaryKey < 0)
                throw new InvalidOperationException("Cannot return index of PK. Table [" + Name + "] was created without a primary key.");
            return UniqueIndexColumnPositions[this.posPrimaryKey];
        }
        public override IEnumerable<int[]> GetUniqueColumnPositions()
        {
            return UniqueIndexColumnPositions;
        }

        public override int AddRows(IEnumerable<object[]> existingRows)
        {
            int nAdded = 0;
            foreach(var row in existingRows)
            {
                // HashSet.Add ignores a row whose key is already present, but the row is still
                // appended to _rows; no duplicate check happens here.
                for (int index = 0; index < Indices.Count; index++)
                {
                    var existingRowsAtIndex = this.Indices[index];
                    existingRowsAtIndex.Add(row);
                }
                this._rows.Add(row);
                nAdded++;
                // Arrays hash by reference and XOR is order-independent, so deleting the same
                // array XORs its hash back out.
                rowSetTimestamp ^= row.GetHashCode();
            }
            return nAdded;
        }

        public void AddRowsSkipDuplicates(IEnumerable<object[]> existingRows)
        {
            foreach (var row in existingRows)
            {
                AddRowSkipIfDuplicate(row);
            }
        }

        public bool AddRowSkipIfDuplicate(object[] row)
        {
            // A match under any index means the row is skipped; with a key on column 0 and a
            // stored row [1,"a"], row [1,"b"] returns false.
            for (int index = 0; index < Indices.Count; index++)
            {
                if (Indices[index].Contains(row))
                    return false;
            }

            AddRow(row);

            return true;
        }

        public override void AddRow(object[] row)
        {
            for (int index = 0; index < Indices.Count; index++)
            {
                Indices[index].Add(row);
            }
            _rows.Add(row);
            rowSetTimestamp ^= row.GetHashCode();
        }

        protected override int GetIndexOfIntersection(object[] row)
        {
            for (int iIndex = 0; iIndex < Indices.Count; iIndex++)
            {
                if (Indices[iIndex].Contains(row))
                    return iIndex;
            }
            return -1;
        }

        public override void Clear()
        {
            _rows.Clear();
            // Clears the rows and the sets but leaves rowSetTimestamp unchanged.
            foreach (var index in Indices)
                index.Clear();
        }

        /// <summary>
        /// Removes by reference, one match per given row; index sets and timestamp are updated,
        /// so a deleted row's key no longer blocks re-adding.
        /// </summary>
        public void DeleteRows(IEnumerable<object[]> toDelete)
        {
            foreach (var row in toDelete)
            {
                for (int i = _rows.Count - 1; i >= 0; i--)
                {
                    if (object.ReferenceEquals(row, _rows[i]))
                    {
                        _rows.RemoveAt(i);
                        foreach (var index in Indices)
                            if (index.TryGetValue(row, out var held) && object.ReferenceEquals(held, row))
                                index.Remove(row);
                        rowSetTimestamp ^= row.GetHashCode();
                        break;
                    }
                }
            }
        }

        public void DeleteRows(Predicate<object[]> fnTest)
        {
            // Like the other overload, updates index sets and timestamp.
            foreach (var row in this._rows.Where(r => fnTest(r)).ToList())
            {
                foreach (var index in Indices)
                    if (index.TryGetValue(row, out var held) && object.ReferenceEquals(held, row))
                        index.Remove(row);
                rowSetTimestamp ^= row.GetHashCode();
            }
            this._rows.RemoveAll(fnTest);
        }
    }

    /// <summary>
    /// Compares rows on chosen column positions only; the index sets use it as their key.
    /// </summary>
    public class PxEqualityComparer : IEqualityComparer<object[]>
    {
        public int[] rowIndices;
        public PxEqualityComparer(int[] columnPositions)
        {
            this.rowIndices = columnPositions;
        }

        public bool Equals(object[] row1, object[] row2)
        {
            foreach (int column in this.rowIndices)
            {
                object? value1 = row1[column];
                object? value2 = row2[column];
                // A null on either side counts as unequal, so rows with a null key column never
                // match, not even each other, and are never rejected as duplicates.
                if (!(value1 != null && value2 != null && object.Equals(value1, value2)))
                {
                    return false;
                }
            }

            return true;
        }

        public int GetHashCode(object[] row)
        {
            int hash = 17;
            foreach (int column in this.rowIndices)
            {
                var value = row[column];
                // Nulls hash as DBNull; one int column holding 5 gives 17*23 + 5 = 396.
                hash = hash * 23 + (value != null ? value.GetHashCode() : DBNull.Value.GetHashCode());
            }
            
            return hash;
        }
    }
}
