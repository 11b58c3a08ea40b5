/*
 * Pairs one table of rows, read from either xml or the database, with a string-keyed map of
 * per-row decisions and an index set over those rows. ToString summarizes the decisions in words
 * that depend on the source: database rows as kept or dropped, xml rows as skipped, inserted or
 * updated.
 */
using JALMEFEN.DbServices.Model.DataSet;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Model.ImportExport
{
	public class TableWithDecisions
	{
		public readonly PxDataRows Data;
		public readonly Dictionary<string, PerRowDecision> Desicions = new Dictionary<string, PerRowDecision>();
		public TableWithDecisions(PxDataTable xmlTable) : this(xmlTable, false) { }
		public TableWithDecisions(PxDataProjection dbTable) : this(dbTable, true) { }
		/// <summary>
		/// Both public constructors call this one, and isDb picks the index set's label, "db" or
		/// "xml".
		/// </summary>
		private TableWithDecisions(PxDataRows table, bool isDb)
		{
			Data = table;
			IsFromDatabase = isDb;
			Indices = new OnDemandIndexSet(table, isDb ? "db" : "xml");
		}
		public readonly OnDemandIndexSet Indices;
		public readonly bool IsFromDatabase;
		public bool IsFromXml => !IsFromDatabase;
		public int[][] IndicesToMatchWithCounterpart;
		public bool[] MatchIndexIsPrimaryKey;
		public override string ToString()
		{
			int undecided = Desicions.Values.Count(d => d.Action == PerRowAction.Undecided);
			// With no undecided rows the prefix is empty. With 3 undecided rows the summary starts
			// "3 UNDECIDED!!!, ".
			string undecidedText = undecided == 0 ? string.Empty : undecided + " UNDECIDED!!!, ";
			return IsFromDatabase
				? $"Meta: Decisions for db table {Data.Name} : {undecidedText}{Desicions.Values.Count(d => d.Action == PerRowAction.Skip)} to keep, {Desicions.Values.Count(d => d.Action == PerRowAction.Drop)} to drop"
				: $"Meta: Decisions for xml table {Data.Name}: {undecidedText}{Desicions.Values.Count(d => d.Action == PerRowAction.Skip)} to skip, {Desicions.Values.Count(d => d.Action == PerRowAction.Insert)} to insert, {Desicions.Values.Count(d => d.Action == PerRowAction.Update)} to update";
		}
	}
}
