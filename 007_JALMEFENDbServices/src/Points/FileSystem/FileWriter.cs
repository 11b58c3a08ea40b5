using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Points.FileSystem
{
	/// <summary>
	/// Writes the rows of one table to a file; the header goes before the first row.
	/// </summary>
	public interface FileWriter : IDisposable
	{
		TableHeader Header { get; set; }

		void writeSingleRow(object[] row, List<TableColumn> columns);
	}
}
