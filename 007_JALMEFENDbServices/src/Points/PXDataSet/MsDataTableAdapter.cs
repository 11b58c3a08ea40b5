/*
 * Exposes a System.Data DataTable through the ITableAdapter interface so that it can be read and
 * written like any other table. Header describes the columns, and the result is worked out once on
 * first access. A column whose name matches an expected column (ignoring case) uses that expected
 * definition; any other column gets a definition built from its CLR type. ReadRows uses Header to
 * decide per column whether DBNull becomes null. WriteRows empties the table first unless
 * AppendMode is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Points.PXDataSet
{
	public class MsDataTableAdapter : ITableAdapter
	{
		private readonly DataTable table;
		/// <summary>
		/// Stays null when the one-argument constructor is used, so every column in Header is then
		/// derived from the DataTable.
		/// </summary>
		private List<TableColumn> expectedColumns;

		/// <summary>
		///     System.Data table adapter.
		/// </summary>
		public MsDataTableAdapter(DataTable table)
		{
			this.table = table;
		}

		/// <summary>
		///     System.Data table adapter.
		/// </summary>
		/// <param name="table">Table.</param>
		/// <param name="tableHeader">Expected table header.</param>
		public MsDataTableAdapter(DataTable table, TableHeader tableHeader)
		{
			this.table = table;
			this.expectedColumns = tableHeader.Columns;
		}

		public bool UseNativeImport { get; set; }

		public IEnumerable<object[]> ReadRows(YaqlCondition restriction,
			Dictionary<string, object> required = null,
			IEnumerable<YaqlScalar> projection = null)
		{
			var th = this.Header;
			// Header is built from table.Columns, so columnCount matches the ItemArray length
			// unless columns were added after Header was cached.
			int columnCount = th.Columns.Count;
			bool[] isColumnNullable = Enumerable.Range(0, columnCount).Select(i => th.Columns[i].IsNullable).ToArray();

			// Copies only the first columnCount values, and DBNull becomes null only in nullable columns;
			// non-nullable columns keep DBNull.
			Func<object[], object[]> replaceDbNulls = r =>
			{
				var a = new object[columnCount];
				Array.Copy(r, a, columnCount);
				for (int i = 0; i < columnCount; i++)
					if (isColumnNullable[i] && a[i] is DBNull)
						a[i] = null;
				return a;
			};

			// The query is lazy, so rows are copied only while the caller enumerates it.
			return (from DataRow r in table.Rows select replaceDbNulls(r.ItemArray));
		}

		public int WriteRows(IEnumerable<object[]> rows, bool exclusive = false, Action<int> transferObserver = null)
		{
			// Without AppendMode, existing rows are removed before any new row is added, so an
			// empty input leaves an empty table.
			if (!AppendMode)
				table.Clear();
			int count = 0;
			foreach (object[] r in rows)
			{
				// DataRowCollection.Add(object[]) fills the row's columns by position, so each
				// array must follow the DataTable's column order.
				table.Rows.Add(r);
				count++;
			}

			return count;
		}

		/// <summary>
		///     Table name in database.
		/// </summary>
		public string TableName => table.TableName;

		/// <summary>
		/// Caches the first Header result; later changes to the DataTable's columns are not
		/// reflected in it.
		/// </summary>
		private TableHeader generatedTh;

		public TableHeader Header
		{
			get
			{
				if (generatedTh != null)
					return generatedTh;

				var th = new TableHeader(table.TableName, false);
				foreach (DataColumn dataCol in table.Columns)
				{
					TableColumn expectedCol = expectedColumns?.FirstOrDefault(col =>
						col.Name.Equals(dataCol.ColumnName, StringComparison.OrdinalIgnoreCase));
					if (expectedCol == null)
					{
						expectedCol = new TableColumn(dataCol.ColumnName)
						{
							Type = dataCol.DataType == typeof(byte[])
								? SqlDbType.VarBinary
								: DbmsTableAdapter.getDbTypeFromTypeCode(Type.GetTypeCode(dataCol.DataType)),
							IsNullable = dataCol.AllowDBNull
						};
						// For a DataColumn with no length limit, MaxLength is -1, and that value
						// is copied into Size as it is.
						if (expectedCol.isVariableLengthType() || expectedCol.isFixedLengthType())
							expectedCol.Size = dataCol.MaxLength;
					}
					th.Columns.Add(expectedCol);
				}

				generatedTh = th;
				return th;
			}
		}

		public bool AppendMode { get; set; }

		public void SetIncomingDataColumns(List<TableColumn> columns)
		{
		}
	}
}
