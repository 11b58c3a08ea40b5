/*
 * An abstract set of rows, each an object array laid out by a column list, with helpers built on
 * the abstract members. CreateMsDataTable turns rows into one or more System.Data tables and
 * splits them when a row limit or estimated byte limit is reached. Projections copy chosen columns
 * into a new PxDataProjection and keep the primary key positions only when every key column is
 * kept. Update, NewRow and the RowProjection helpers address values by column position, which
 * IndexOfColumn finds ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Model.DataSet
{
	public abstract class PxDataRows
	{
		public abstract IEnumerable<object[]> Rows { get; }
		public abstract List<TableColumn> Columns { get; }
		public abstract string Name { get; }
		public abstract int[] GetPrimaryKeyIndices();
		public abstract IEnumerable<int[]> GetUniqueColumnPositions();

		public abstract int AddRows(IEnumerable<object[]> existingRows);

		public abstract void AddRow(object[] row);

		public abstract void Clear();

		public static IEnumerable<DataTable> CreateMsDataTable(string tableName, List<TableColumn> columns, IEnumerable<object[]> rows, int maxRowPerSingleTable = -1, int maxMemoryCanAllocate = -1)
		{
			// A long table is split into multiple tables if number of rows is above the limit, or sum of datum sizes is greater than size limit. But a table must have at least one row.
			int rowSizeFixedPart = 0;
			var varSizedColumns = new List<int>();
			for (int iCol = 0; iCol < columns.Count; iCol++)
			{
				var column = columns[iCol];
				if (column.isVariableLengthType())
					varSizedColumns.Add(iCol);
				else
					rowSizeFixedPart += column.EstimatedSizeInBytes;
			}

			rowSizeFixedPart += columns.Count * 24; // pretty roughly add the expected extra storage occupied by each object pointer to the column subtotal.
			var tbl = new DataTable();
			bool creatingColumns = true;
			long size = 0;
			int rows_recorded = 0;
			// Columns are added only on the first row of each chunk, so a table that gets no rows
			// also has no columns.
			foreach (var row in rows)
			{
				if (creatingColumns)
				{
					tbl.Columns.AddRange(
						columns.Select(ci => new DataColumn(ci.Name, ci.SystemType) { AllowDBNull = ci.IsNullable }).ToArray()
					);
					creatingColumns = false;
				}

				var dataRow = tbl.NewRow();
				dataRow.ItemArray = row;
				tbl.Rows.Add(dataRow);
				rows_recorded++;
				size += rowSizeFixedPart;
				// Variable-length data is sized only when a memory limit is set, because otherwise
				// size is never compared.
				for (int ivs = 0; maxMemoryCanAllocate > 0 && ivs < varSizedColumns.Count; ivs++)
				{
					var varSizedColumn = varSizedColumns[ivs];
					size += columns[varSizedColumn].estimateSizeOfVarLengthData(row[varSizedColumn]);
				}

				// && binds tighter than ||, so either limit alone triggers a flush; a limit of
				// zero or less turns that check off.
				if (maxRowPerSingleTable > 0 && rows_recorded >= maxRowPerSingleTable || maxMemoryCanAllocate > 0 && size >= maxMemoryCanAllocate)
				{
					// flush
					yield return tbl;
					tbl = new DataTable();
					creatingColumns = true;
					size = 0;
					rows_recorded = 0;
				}
			}
			// The current table is always yielded, so when the last row caused a flush the
			// sequence ends with an empty, columnless table; 4 rows with a row limit of 2 give
			// tables of 2, 2 and 0 rows.
			yield return tbl;
		}

		internal int RowSetTimestamp => rowSetTimestamp;

		/// <exception cref="InvalidOperationException"/>
		public DataTable ToDataTable(string name = null)
		{
			// With both limits off no split happens, so the first table holds every row.
			return CreateMsDataTable(name ?? this.Name, this.Columns, this.Rows, -1, -1).First();
		}

		protected internal int rowSetTimestamp;

		public object[] NewRow(bool fillWithDefaults = false)
		{
			object[] newArr = new object[Columns.Count];
			// Only non-nullable columns get the column default; nullable ones stay null.
			if (fillWithDefaults)
			{
				var nColumns = Columns.Count;
				for (var indexOfColumn = 0; indexOfColumn < nColumns; indexOfColumn++)
				{
					if (!Columns[indexOfColumn].IsNullable)
					{
						newArr[indexOfColumn] = Columns[indexOfColumn].GetDefaultValue();
					}
				}
			}

			return newArr;
		}

		public int IndexOfColumn(string columnName) => Columns.FindIndex(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));

		public static int IndexOfColumn(List<TableColumn> Columns, string columnName) => Columns.FindIndex(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));

		/// <summary>
		/// All names are resolved to positions first, so an unknown name throws before any row
		/// changes. The same values are then written into every row.
		/// </summary>
		public void Update(Dictionary<string, object> valuesToSet, bool silentlySkipMissingColumns = false)
		{
			var replace = new Dictionary<int, object>();
			foreach (var replValue in valuesToSet)
			{
				int pos = IndexOfColumn(replValue.Key);
				if (pos < 0)
				{
					if (!silentlySkipMissingColumns)
						throw new ArgumentException("No column with name " + replValue.Key);
					else
						continue;
				}
				replace[pos] = replValue.Value;
			}
			foreach (var row in Rows)
			{
				foreach (var kv in replace)
					row[kv.Key] = kv.Value;
			}
		}

		protected virtual int GetIndexOfIntersection(object[] row) => -1;

		public int[] GetIndicesForProjection(IEnumerable<string> columnNames)
		{
			return columnNames.Select(IndexOfColumn).ToArray();
		}

		public PxDataProjection MakeProjection(IEnumerable<string> columnNames) => MakeProjectionOf(Rows, GetIndicesForProjection(columnNames));
		public PxDataProjection MakeProjectionOf(IEnumerable<object[]> rows, IEnumerable<string> columnNames) => MakeProjectionOf(rows, GetIndicesForProjection(columnNames));

		public PxDataProjection MakeProjection(params int[] columnIndexes) => MakeProjectionOf(Rows, columnIndexes);

		public PxDataProjection MakeProjectionOf(IEnumerable<object[]> rows, params int[] columnIndexes)
		{
			// A column name that was not found maps to -1 through IndexOfColumn and is rejected
			// here.
			if (columnIndexes.Any(i => i < 0))
				throw new InvalidOperationException($"Incompatible xml format of the {Name}");
			// Maps each primary key column to its position in the projection; if any key column is
			// dropped, the projection gets no key. For example, key [0] with indexes [2,0] gives
			// key [1].
			var indicesInProjection = GetPrimaryKeyIndices().Select(n => Array.IndexOf(columnIndexes, n)).ToArray();
			var cleanedIndices = indicesInProjection.All(n => n >= 0) ? indicesInProjection : null;
			var projection = new PxDataProjection(Name, cleanedIndices);
			int nCols = columnIndexes.Length;
			for (int i = 0; i < nCols; i++)
				projection.Columns.Add(Columns[columnIndexes[i]]);

			foreach (var row in rows)
			{
				object[] projectedRow = new object[nCols];

				for (int iNewCol = 0; iNewCol < nCols; iNewCol++)
				{
					projectedRow[iNewCol] = row[columnIndexes[iNewCol]];

				}
				projection.AddRow(projectedRow);
			}

			return projection;
		}

		/// <summary>
		/// Columns of the other set that this one lacks map to -1 and make MakeProjectionOf throw.
		/// </summary>
		public PxDataProjection MakeProjectionSameAs(PxDataRows projection)
		{
			return MakeProjection(projection.Columns.Select(c => IndexOfColumn(c.Name)).ToArray());
		}

		/// <summary>
		/// Defaults to the primary key positions and returns the key values in key order.
		/// </summary>
		public object[] RowProjection(object[] ourRow, int[] keyColumnIndices = null)
		{
			keyColumnIndices = keyColumnIndices ?? GetPrimaryKeyIndices();
			var newR = new object[keyColumnIndices.Length];
			for (int i = 0; i < newR.Length; i++)
			{
				newR[i] = ourRow[keyColumnIndices[i]];
			}

			return newR;
		}

		public string RowProjectionToString(object[] row, int[] projection = null)
		{
			return RowProjectionToStringStatic(row, projection ?? GetPrimaryKeyIndices());
		}
		/// <summary>
		/// Joins the selected values with "-" and writes (NULL) for nulls, so [5, null] gives
		/// "5-(NULL)"; projection needs at least one entry.
		/// </summary>
		public static string RowProjectionToStringStatic(object[] row, int[] projection)
		{
			var result = new StringBuilder((row[projection[0]] ?? "(NULL)").ToString());
			for (int i = 1; i < projection.Length; i++)
			{
				result.Append("-").Append(row[projection[i]] ?? "(NULL)");
			}
			return result.ToString();
		}

		public static string RowProjectionToStringStatic(object[] row)
		{
			return string.Join("-", row.Select((r) => r ?? "(NULL)"));
		}
	}
}
