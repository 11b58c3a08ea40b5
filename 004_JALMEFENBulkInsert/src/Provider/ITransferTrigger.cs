using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert.Provider
{
	/// <summary>
	/// Looks at the rows of a table while they are copied, before any transform, and decides for
	/// each one whether the copy goes on.
	/// </summary>
	public interface ITransferTrigger
	{
		/// <summary>
		/// Called once with the source header; false leaves the trigger out for the whole table.
		/// </summary>
		bool WillTransformHeader(List<TableColumn> header);

		TransferTriggerDecision MakeDecisionForRow(object[] row);
	}
}
