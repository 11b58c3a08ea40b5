/*
 * Represents the insertion of one full row, held in header column order. The command can be added
 * to an in-memory table, turned into a database INSERT, or written to and read from an "insert"
 * XML element. ToDbmsCommand replaces the company columns with values for the target company.
 * ToXml and FromXmlImpl form a round trip in which values travel either as attributes or as child
 * elements.
 */
using System;
using System.Data;
using System.Text;
using System.Xml.Linq;
using System.Linq;
using JALMEFEN.Common;
using JALMEFEN.Common.Collection;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using static JALMEFEN.DbServices.Model.ValrirexDb;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport.Serialization;
using JALMEFEN.DbServices.Points.FileSystem.Xml;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.BulkInsert.DataCompare.Commands
{
	// ReSharper disable once InconsistentNaming
	public class CmdRowInsert : RowCommandBase
	{
		public object[] RowData;

		public CmdRowInsert(TableHeader header, object[] row) : base(header)
		{
			RowData = row;
		}

		public override void ExecuteOn(PxDataTable table)
		{
			table.AddRow(RowData);
		}

		public override CommandBase ToDbmsCommand(int useCompanyId, string targetTableName = null)
		{
			var result = new CmdInsert(Yaql.schemaTable(targetTableName ?? Header.Name));
			bool needCompanyId = Header.HasCompanyId();
			bool needCompanyMask = Header.HasCompanyMask();
			for (int i = 0; i < Header.Columns.Count; i++)
			{
				TableColumn column = Header.Columns[i];
				// Identity and timestamp columns get no value in the INSERT.
				if (column.Identity || column.Type == SqlDbType.Timestamp)
					continue;
				object v = RowData[i];
				// The company id comes from the caller and the mask from the column default;
				// clearing the flags keeps these columns from being added a second time below.
				if (column.Role == ColumnRole.CompanyId)
				{
					v = useCompanyId;
					needCompanyId = false;
				}
				else if (column.Role == ColumnRole.MaskOfCompanyID)
				{
					v = Yaql.@default("CompanyMask");
					needCompanyMask = false;
				}

				result.AddColumnWithValue(Yaql.column(column.Name), Yaql.constant(v, column.Type));
			}

			// These are added, under the fixed names CompanyID and CompanyMask, only when the
			// header reported the company column but no column carried the matching role.
			if (needCompanyId)
				result.AddColumnWithValue(Yaql.column("CompanyID"), Yaql.constant(useCompanyId, SqlDbType.Int));
			if (needCompanyMask)
				result.AddColumnWithValue(Yaql.column("CompanyMask"), Yaql.@default("CompanyMask"));
			return result;
		}

		// ReSharper disable once InconsistentNaming
		public override XElement ToXml()
		{
			var result = new XElement("insert");
			int n = Header.Columns.Count;
			for (int i = 0; i < n; i++)
			{
				TableColumn column = Header.Columns[i];
				// Nulls in nullable columns, and the company and timestamp columns, are left out,
				// so FromXmlImpl leaves those slots null when reading back.
				if (RowData[i] == null && column.IsNullable)
					continue;
				if (column.Role == ColumnRole.MaskOfCompanyID || column.Role == ColumnRole.TimeStamp || column.Role == ColumnRole.CompanyId)
					continue;
				string valueText = DataSetXmlWriter.valueToString(RowData[i], column);
				// Text-capable columns become child elements. Over 1000 characters goes in as
				// CDATA. Text flagged by needsBase64 goes in as Base64 of its UTF-8 bytes, with
				// "b64__" before the column name. Anything else goes in as plain text. All other
				// columns become attributes.
				if (column.canHoldText())
				{
					XElement child;
					if (valueText.Length > 1000)
					{
						child = new XElement("value", new XCData(valueText));
						child.SetAttributeValue("col", column.Name);
					}
					else if (PxXmlWriter.needsBase64(valueText))
					{
						child = new XElement("value", Convert.ToBase64String(Encoding.UTF8.GetBytes(valueText)));
						child.SetAttributeValue("col", "b64__" + column.Name);
					}
					else
					{
						child = new XElement("value", valueText);
						child.SetAttributeValue("col", column.Name);
					}

					result.Add(child);
				}
				else
				{
					result.SetAttributeValue(column.Name, valueText);
				}
			}

			return result;
		}

		public override string ToString()
		{
			var bld = new StringBuilder("Insert Row: ");
			bool first = true;
			for (int i = 0; i < Header.Columns.Count; i++)
			{
				if (first)
					first = false;
				else
					bld.Append(", ");
				// Each value is wrapped in a Variant constant only to render it as text.
				bld.AppendFormat("{0} = {1}", Header.Columns[i].Name, Yaql.constant(RowData[i], SqlDbType.Variant));
			}

			return bld.ToString();
		}

		public static CmdRowInsert FromXmlImpl(XElement elt, TableHeader th)
		{
			var row = new object[th.Columns.Count];
			// Attributes and child elements both fill row by column index; columns absent from the
			// XML stay null.
			foreach (var attr in elt.Attributes())
			{
				int ix = indexOfColumnInXml(attr.Name.LocalName, th);
				row[ix] = DataSetXmReader.ValueFromString(attr.Value, th.Columns[ix]);
			}

			foreach (var elx in elt.Elements())
			{
				var attr = elx.Attribute("col");
				string name = attr.Value, textContent = elx.Value;
				// The 5-character "b64__" prefix marks Base64 UTF-8 content written by ToXml, so
				// it is stripped and decoded before parsing.
				if (name.StartsWith("b64__"))
				{
					name = name.Substring(5);
					textContent = Encoding.UTF8.GetString(Convert.FromBase64String(textContent));
				}
				int ix = indexOfColumnInXml(name, th);
				row[ix] = DataSetXmReader.ValueFromString(textContent, th.Columns[ix]);
			}

			return new CmdRowInsert(th, row);
		}
	}
}
