/*
 * Replaces chosen column values on a condition. Each configured tuple gives a column name, a
 * function that computes a new value from the whole row, and the value that triggers the
 * replacement.
 */
using JALMEFEN.DbServices.Model.Entities;
using System;
using System.Collections.Generic;

namespace JALMEFEN.BulkInsert.Provider.RowTransforms
{
	public class ReassignDitaColumns : IRowTransform
	{
		protected class Column
		{
			public string Name;
			public int Index;
			public Func<object[], object> NewValue;
			public object ValueToBeReplaced;
		}

		protected List<Column> _columns = new List<Column>();

		public ReassignDitaColumns(List<Tuple<string, Func<object[], object>, object>> columns)
		{
			foreach (var col in columns)
			{
				_columns.Add(new Column() { Name = col.Item1, NewValue = col.Item2, ValueToBeReplaced = col.Item3 });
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
				// object.Equals treats two nulls as equal. Columns are handled in list order, so a
				// later function sees earlier replacements in the row.
				if (col.Index >= 0 && Equals(row[col.Index], col.ValueToBeReplaced))
					row[col.Index] = col.NewValue(row);
			}

			return row;
		}
	}
}
