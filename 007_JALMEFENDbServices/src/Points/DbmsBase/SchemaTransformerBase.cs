using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;

namespace JALMEFEN.DbServices.Points.DbmsBase
{
	/// <summary>A service class to transform the constraints to make them compatible with a target.</summary>
	public abstract class SchemaTransformerBase
	{
		/// <summary>
		/// Visits every table once in schema order; each visit may change constraints in place.
		/// </summary>
		public void AdjustSchema(DataSchema schema)
		{
			if (schema == null)
				throw new ArgumentNullException(nameof(schema));

			foreach (TableHeader table in schema)
				VisitTable(table);
		}

		/// <summary>
		/// Default visit passes each index along with the table's columns; override to handle other
		/// constraints.
		/// </summary>
		protected virtual void VisitTable(TableHeader table)
		{
			foreach (TableIndex index in table.Indices)
				VisitIndex(index, table.Columns);
		}

		/// <summary>
		/// No-op by default so a target engine overrides only the cases it must adapt.
		/// </summary>
		protected virtual void VisitIndex(TableIndex index, IEnumerable<TableColumn> columns) { }
	}
}
