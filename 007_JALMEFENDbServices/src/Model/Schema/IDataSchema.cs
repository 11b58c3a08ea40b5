using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Model.Schema
{
	/// <summary>
	/// The tables of a point as read at one moment.
	/// </summary>
	public interface IDataSchema : IEnumerable<TableHeader>
	{
		/// <summary>
		/// Returns null when the table is unknown.
		/// </summary>
		TableHeader GetTable(string tableName);

		IEnumerable<string> GetTableNames();

		bool TableExists(string tableName);

		DateTime AcquiredOn { get; }

		IEnumerable<DataVersion> Versions { get; }
	}
}
