/*
 * Represents the deletion of one row, identified by its primary-key values. The command can be
 * applied to an in-memory table, turned into a database DELETE, written as a "delete" XML element,
 * or rebuilt from one. Keys[k] holds the value for header column pkIxs[k], so every method walks
 * both arrays in step.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using static JALMEFEN.DbServices.Model.ValrirexDb;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport.Serialization;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.BulkInsert.DataCompare.Commands
{
	public class CmdRowDelete : RowCommandBase
	{
		public object[] Keys;
		private readonly int[] pkIxs;

		public CmdRowDelete(TableHeader header, object[] row, int[] PkIndices = null) : base(header)
		{
			// Without explicit indices, the key columns come from the header's primary key. For
			// example, a key on columns 0 and 3 gives pkIxs {0,3} and Keys {row[0], row[3]}.
			pkIxs = PkIndices ?? Header.GetPrimaryKey().ToColumnNumbers(Header.Columns, false);
			Keys = new object[pkIxs.Length];
			for (int i = 0; i < pkIxs.Length; i++)
				Keys[i] = row[pkIxs[i]];
		}

		/// <summary>
		/// Takes already projected key values as they are; the extra bool only tells this overload
		/// apart from the row-based one.
		/// </summary>
		public CmdRowDelete(TableHeader header, object[] keys, int[] PkIndices, bool justToDifferentiate) : base(header)
		{
			pkIxs = PkIndices;
			Keys = keys;
		}

		public override void ExecuteOn(PxDataTable table)
		{
			// A row is deleted when every key column equals its key value, that is, when the
			// number of matching positions reaches pkIxs.Length.
			table.DeleteRows(r => pkIxs.Where((i, ii) => object.Equals(r[i], Keys[ii])).Count() == pkIxs.Length);
		}

		public override CommandBase ToDbmsCommand(int useCompanyId, string targetTableName = null)
		{
			// The condition ANDs one equality per key column, so it targets the single row with
			// that full key, hence ExpectedRowsToDelete = 1.
			var result = new CmdDelete(Yaql.schemaTable(targetTableName ?? Header.Name, null)) { ExpectedRowsToDelete = 1 };
			for (int i = 0; i < pkIxs.Length; i++)
			{
				TableColumn col = Header.Columns[pkIxs[i]];
				object v = Keys[i];
				// A CompanyId key column is matched against the caller's company id, not the
				// stored key value.
				if (col.Role == ColumnRole.CompanyId)
					v = useCompanyId;
				result.Condition = Yaql.and(result.Condition, Yaql.eq(Yaql.column(col.Name), v));
			}

			return result;
		}

		public override XElement ToXml()
		{
			var result = new XElement("delete");
			for (int i = 0; i < pkIxs.Length; i++)
			{
				TableColumn col = Header.Columns[pkIxs[i]];
				result.SetAttributeValue(col.Name, DataSetXmlWriter.valueToString(Keys[i], col));
			}

			return result;
		}

		public override string ToString()
		{
			return "Delete Row: (by PK) " + PxDataRows.RowProjectionToStringStatic(Keys, pkIxs);
		}

		public static CmdRowDelete FromXmlImpl(XElement elt, TableHeader th, int[] pkIX)
		{
			var keys = new object[pkIX.Length];
			foreach (var attr in elt.Attributes())
			{
				int ix = indexOfColumnInXml(attr.Name.LocalName, th);
				// Each attribute is put back into its slot in keys according to the position of
				// its column within pkIX.
				int indexInKeys = Array.IndexOf(pkIX, ix);
				keys[indexInKeys] = DataSetXmReader.ValueFromString(attr.Value, th.Columns[ix]);
			}

			return new CmdRowDelete(th, keys, pkIX, true);
		}
	}
}
