using System;
using System.Xml.Linq;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert.DataCompare.Commands
{
	/// <summary>
	/// One change to one row of a table, as found by TablesComparer: it applies to an in-memory
	/// table, turns into a database command and is saved as XML.
	/// </summary>
	public abstract class RowCommandBase
	{
		public readonly TableHeader Header;

		protected RowCommandBase(TableHeader header)
		{
			Header = header;
		}

		public abstract void ExecuteOn(PxDataTable table);

		/// <summary>
		/// The command for the table of the header, or for targetTableName when it is given; the
		/// row's company becomes useCompanyId.
		/// </summary>
		public abstract CommandBase ToDbmsCommand(int useCompanyId, string targetTableName = null);

		public abstract XElement ToXml();

		/// <summary>
		/// The index of the column that an XML attribute or a value element names; the name is
		/// compared ignoring case. A name that is not a column of the table throws.
		/// </summary>
		protected static int indexOfColumnInXml(string name, TableHeader th)
		{
			int ix = th.IndexOfColumn(name);
			if (ix < 0)
				throw new InvalidOperationException(string.Format("Column {0} was not found in table {1}", name, th.Name));
			return ix;
		}
	}
}
