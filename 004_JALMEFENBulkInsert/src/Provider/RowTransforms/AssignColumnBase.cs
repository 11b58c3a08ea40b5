/*
 * Base for transforms that overwrite one column by name. TransformHeader must run first to find
 * the column's position, and TransformRow then writes Value into that slot of the incoming array,
 * changing it in place.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert.Provider.RowTransforms
{
	public abstract class AssignColumnBase<T> : IRowTransform
	{
		protected int ixColumn;

		public readonly string ColumnName;

		public abstract T Value { get; }

		public AssignColumnBase(string columnName)
		{
			ColumnName = columnName;
		}

		public virtual List<TableColumn> TransformHeader(List<TableColumn> original)
		{
			ixColumn = TableHeader.IndexOfColumn(original, ColumnName);
			return original;
		}
		public virtual object[] TransformRow(object[] row)
		{
			if (ixColumn >= 0)
				row[ixColumn] = Value;

			return row;
		}
	}
}
