using System.Collections.Generic;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Model.ImportExport
{
	/// <summary>
	/// The decisions taken for the rows of one table during an import.
	/// </summary>
	public class PlannedActionsForTable
	{
		/// <summary>
		/// The dictionaries and projection are stored as passed, so later changes by the caller
		/// show up in this plan.
		/// </summary>
		public PlannedActionsForTable(TableHeader table, Dictionary<string, PerRowDecision> dbDecisions, Dictionary<string, PerRowDecision> xmlDecisions, PxDataRows dbProjection)
		{
			Table = table;
			DatabaseRowsDecision = dbDecisions;
			XmlRowsDecision = xmlDecisions;
			DbProjection = dbProjection;
		}

		public TableHeader Table { get; }

		/// <summary>
		/// Needs a non-null Table; the constructor stores whatever it gets.
		/// </summary>
		public string TableName => Table.Name;

		public Dictionary<string, PerRowDecision> DatabaseRowsDecision { get; }

		public Dictionary<string, PerRowDecision> XmlRowsDecision { get; }

		public PxDataRows DbProjection { get; }
	}
}
