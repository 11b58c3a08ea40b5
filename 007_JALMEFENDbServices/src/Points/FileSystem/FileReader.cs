using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Points.FileSystem
{
	/// <summary>
	/// Reads the rows of one table file.
	/// </summary>
	public interface FileReader : IDisposable
	{
		object[] readRow(List<TableColumn> columns, Dictionary<string, int> indexByName);

		bool hasMoreData();

		bool hasHeader();

		TableHeader GetHeader();
	}
}
