using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert.Provider.RowTransforms
{
	/// <summary>
	/// Changes the rows of a table while they are copied: first the header, then each row in the
	/// order of that header.
	/// </summary>
	public interface IRowTransform
	{
		List<TableColumn> TransformHeader(List<TableColumn> original);

		object[] TransformRow(object[] row);
	}
}
