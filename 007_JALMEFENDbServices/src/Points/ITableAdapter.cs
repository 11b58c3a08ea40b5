using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.DbServices.Points
{
	/// <summary>
	/// Reads and writes the rows of one table of a point; rows come in Header.Columns order.
	/// </summary>
	public interface ITableAdapter
	{
		string TableName { get; }

		TableHeader Header { get; }

		/// <summary>
		/// When false, writing replaces the table's data.
		/// </summary>
		bool AppendMode { get; set; }

		IEnumerable<object[]> ReadRows(YaqlCondition restriction, Dictionary<string, object> required = null, IEnumerable<YaqlScalar> projection = null);

		/// <summary>
		/// Returns the number of rows written; transferObserver gets the count sent so far.
		/// </summary>
		int WriteRows(IEnumerable<object[]> rows, bool exclusiveWrite = false, Action<int> transferObserver = null);

		void SetIncomingDataColumns(List<TableColumn> columns);
	}
}
