using System.Collections.Generic;
using System.IO;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Schema;

namespace JALMEFEN.DbServices.Points
{
	/// <summary>
	/// A data endpoint: a schema, the data versions it holds, and an adapter per table.
	/// </summary>
	public interface Point
	{
		IDataSchema Schema { get; }

		IEnumerable<DataVersion> getDataVersions(bool checkDbExists = true);

		ITableAdapter GetTable(string tableName, FileMode mode = FileMode.Open);
	}
}
