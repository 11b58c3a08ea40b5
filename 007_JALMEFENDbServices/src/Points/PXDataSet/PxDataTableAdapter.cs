/*
 * Exposes a PxDataTable through ITableAdapter by passing straight through to the table. Reads
 * return the table's own Rows, and the header and name come from the table. Writes replace the
 * table's contents unless AppendMode is set.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Points.PXDataSet
{
	public class PxDataTableAdapter : ITableAdapter
	{
		private readonly PxDataTable table;

		public PxDataTableAdapter(PxDataTable table)
		{
			this.table = table;
		}

		public bool UseNativeImport { get; set; }

		public IEnumerable<object[]> ReadRows(YaqlCondition restriction,
			Dictionary<string, object> required = null,
			IEnumerable<YaqlScalar> projection = null)
		{
			return table.Rows;
		}

		public int WriteRows(IEnumerable<object[]> rows, bool exclusive = false, Action<int> transferObserver = null)
		{
			if (!AppendMode)
				table.Clear();
			// The returned count is whatever AddRows reports for the rows it received.
			return table.AddRows(rows);
		}

		public string TableName => table.Name;
		public TableHeader Header => table.Header;

		public bool AppendMode { get; set; }

		public void SetIncomingDataColumns(List<TableColumn> columns)
		{
		}
	}
}
