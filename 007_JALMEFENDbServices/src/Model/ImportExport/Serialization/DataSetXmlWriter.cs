/*
 * Serializes a PxDataSet into one XML document whose "data-set" root holds an optional schema, the
 * export template relations, the layout tree and the nested data rows. Write and WriteToMemory set
 * up a UTF-8 indented XmlWriter and pass it to saveToStream, while AppendTo writes to memory and
 * grafts the result into an existing element. WriteData first builds two dictionaries keyed by
 * layout node path: columns to omit per node, and each node's child rows per parent row. It then
 * walks the layout from the root's children, and writeDataNode reads those dictionaries as it
 * recurses, so they must be filled before it runs. valueToString turns each cell into text using
 * invariant, type-specific formats.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport.Links;
using JALMEFEN.DbServices.Model.Schema;

namespace JALMEFEN.DbServices.Model.ImportExport.Serialization
{
	/// <summary>
	/// Writer for XML files containing a schema and data
	/// used for data import and export
	/// </summary>
	public class DataSetXmlWriter
	{
		/// <summary>
		/// Data to be saved into XML file
		/// </summary>
		public readonly PxDataSet Data;

		/// <summary>
		/// Schema version
		/// </summary>
		public DataVersion SchemaVersion;

		/// <summary>
		/// When no layout is passed, it is derived from the relations template.
		/// </summary>
		public DataSetXmlWriter(PxDataSet dataSet, ExportTemplate relations, SchemaXmlLayout layout = null)
		{
			Data = dataSet;
			Relations = relations;
			Layout = layout ?? SchemaXmlLayout.fromExportTemplate(relations);
		}

		public bool SaveFullTableStructure;

		/// <summary>
		/// True when schema has to be saved as well
		/// </summary>
		public bool WriteSchema;

		/// <summary>
		/// Save Data to file
		/// </summary>
		/// <param name="fileName">Output file</param>
		public void Write(string fileName)
		{
			if (File.Exists(fileName))
				File.Delete(fileName);

			using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
			{
				// CheckCharacters = false lets the writer emit characters that are invalid in XML
				// instead of throwing on them.
				XmlWriterSettings settings = new XmlWriterSettings {
						Encoding = Encoding.UTF8,
						CheckCharacters = false,
						Indent = true
				};

				using (XmlWriter xmlWriter = XmlWriter.Create(fs, settings))
				{
					saveToStream(xmlWriter);
				}
			}
		}

		/// <summary>
		/// Produces the same XML as Write but in memory; the XmlWriter is disposed before ToArray
		/// so its buffered output has reached the stream.
		/// </summary>
		public byte[] WriteToMemory()
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				XmlWriterSettings settings = new XmlWriterSettings {
						Encoding = Encoding.UTF8,
						CheckCharacters = false,
						Indent = true
				};

				using (XmlWriter xmlWriter = XmlWriter.Create(memoryStream, settings))
				{
					saveToStream(xmlWriter);
				}

				return memoryStream.ToArray();
			}
		}


		/// <summary>
		/// Keyed by a layout node's '/'-joined full path; holds the columns left out of that node's
		/// rows. It is cleared and rebuilt on every WriteData call.
		/// </summary>
		private readonly Dictionary<string, HashSet<string>> ColumnsToSkipWhenSavingChildren = new Dictionary<string, HashSet<string>>();
		/// <summary>
		/// Per node path, maps a parent row to the child rows nested under it; filled in WriteData
		/// and read only by writeDataNode.
		/// </summary>
		private Dictionary<string, Dictionary<object[], object[][]>> NestedRows;
		private readonly ExportTemplate Relations;
		private readonly SchemaXmlLayout Layout;

		/// <summary>
		/// Sections go out in a fixed order: optional schema, relations, layout, data. Passing
		/// false for writeDocument omits the XML declaration so the output can be embedded as a
		/// fragment.
		/// </summary>
		public void saveToStream(XmlWriter xs, bool writeDocument = true)
		{
			if (writeDocument)
				xs.WriteStartDocument(true);

			xs.WriteStartElement("data-set");

			if (WriteSchema)
				WriteDataSchema(xs);

			ExportTemplate.XmlSerializer.WriteTo(Relations, xs);
			WriteDataLayout(xs);
			WriteData(xs);

			xs.WriteEndElement(); //data-set

			if (writeDocument)
				xs.WriteEndDocument();

			xs.Flush();
		}

		public void AppendTo(XmlElement item)
		{
			using (MemoryStream memStream = new MemoryStream())
			{
				// This writer is not disposed; the Flush at the end of saveToStream is what pushes
				// its buffered output into memStream before it is read back.
				XmlTextWriter xText = new XmlTextWriter(memStream, Encoding.UTF8);
				xText.Formatting = Formatting.Indented;
				saveToStream(xText, false);
				// The stream is rewound so Load reads from the start of what was just written.
				memStream.Position = 0;

				XmlDocument document = new XmlDocument();
				document.XmlResolver = null;
				document.XmlResolver = null;
				document.Load(memStream);

				foreach (XmlNode node in document.ChildNodes)
				{
					// Nodes are imported into item's own document because nodes from another
					// XmlDocument cannot be appended directly.
					item.AppendChild(item.OwnerDocument.ImportNode(node, true));
				}
			}

		}

		/// <summary>
		/// Serializes Schema
		/// </summary>
		/// <param name="xs">XmlWriter object to write the schema definition</param>
		public void WriteDataSchema(XmlWriter xs)
		{
			xs.WriteStartElement("schema");

			// Version attributes are written only when SchemaVersion is set.
			if (SchemaVersion != null)
			{
				xs.WriteAttributeString("ComponentName", SchemaVersion.ComponentName);
				xs.WriteAttributeString("ComponentType", SchemaVersion.ComponentType.ToString());
				xs.WriteAttributeString("version", SchemaVersion.Version);
			}

			foreach (TableHeader table in Data.Schema)
				SchemaXmlWriter.TableHeaderToXml(table).WriteTo(xs);

			xs.WriteEndElement(); //schema
		}

		/// <summary>
		/// Serializes Layout of nested tables
		/// </summary>
		/// <param name="xs">XmlWriter object to write the data</param>
		public void WriteDataLayout(XmlWriter xs)
		{
			xs.WriteStartElement("layout");
			SchemaXmlLayout.XmlWriter.WriteAllNodes(xs, Layout);
			xs.WriteEndElement(); //layout
		}

		/// <summary>
		/// Saves data as a nested XML.
		/// All headers assumed to form a 1..n hierarchy and sorted correctly:
		/// parents first, then children.
		/// </summary>
		/// <param name="xs">XmlWriter object to write the data</param>
		public void WriteData(XmlWriter xs)
		{
			xs.WriteStartElement("data");

			ColumnsToSkipWhenSavingChildren.Clear();

			foreach (var node in Layout)
			{
				// Every node starts from these fixed columns, matched case-insensitively, plus the
				// created and last-modified audit columns added below.
				HashSet<string> columnsToSkip =
					new HashSet<string>(StringComparer.OrdinalIgnoreCase) {"CompanyID", "tstamp", "CompanyMask"};

				if (node.Parent == null && !String.IsNullOrEmpty(Relations.RootTableIdentity))
				{
					columnsToSkip.Add(Relations.RootTableIdentity);
				}
				// When RootTableIdentity is not null it is skipped on every node, not only on
				// root-level ones.
				if (Relations.RootTableIdentity != null)
				{
					columnsToSkip.Add(Relations.RootTableIdentity);
				}
				// LastModifiedColumns is indexed with CreatedColumns' length, so it needs at least
				// as many entries.
				for (int i = 0; i < ValrirexDb.CreatedColumns.Length; i++)
				{
					columnsToSkip.Add(ValrirexDb.CreatedColumns[i]);
					columnsToSkip.Add(ValrirexDb.LastModifiedColumns[i]);
				}

				// A node is circular when it hangs under a node of the same table and carries a
				// circular link.
				bool isCircular = node.Parent != null && node.Parent.Name.Equals(node.Name) &&
				                  node.CircularLink != null;

				var link = node.RelationToParent?.Link;
				// For a generated link, the link's columns on the parent's side are added to the
				// parent's existing skip set. This only works if the parent was processed earlier,
				// and the node itself gets no skip-set entry of its own.
				if (link != null &&
				    link is TableLinkGenerated) //Column was generated as ID (Auto primary key on foreign field)
				{
					//Recall skip columns of parent
					var pathToParent = node.Parent.GetFullPath('/');
					if (ColumnsToSkipWhenSavingChildren.TryGetValue(pathToParent, out var generatedSkipColumns))
					{
						foreach (string column in link.GetColumnNamesFor(link.GetSideOfTable(node.Parent.Name)))
						{
							generatedSkipColumns.Add(column);
						}
					}
				}
				else
				{
					// Join columns that the link allows to be dropped are omitted, because nesting
					// under the parent already implies them. For nodes whose name ends in "KvExt",
					// the target side is dropped too.
					if (link != null && !isCircular)
					{
						//Join columns
						//Skip columns which are the primary keys of the tables or part of unique index
						foreach (string column in link.GetColumnNamesFor(LinkSide.Source)
							.Where(cn => link.CanExcludeColumnInNestedXmlNode(cn, LinkSide.Source)))
						{
							columnsToSkip.Add(column);
						}
						if (node.Name.EndsWith("KvExt", StringComparison.OrdinalIgnoreCase))
						{
							foreach (string column in link.GetColumnNamesFor(LinkSide.Target)
								.Where(cn => link.CanExcludeColumnInNestedXmlNode(cn, LinkSide.Target)))
							{
								columnsToSkip.Add(column);
							}
						}
					}

					var splittedCompanyID = Data.GetTable(node.Name).Header.Columns.FirstOrDefault(c => c.Identity);

					// "Company".Length + 3 is 10, so only identity names of 11 or more characters
					// qualify. For example "CompanyLineID" (13) is skipped, while "CompanyID" (9)
					// is covered by the fixed set.
					if (splittedCompanyID != null && splittedCompanyID.Name.StartsWith("Company", StringComparison.OrdinalIgnoreCase) && splittedCompanyID.Name.Length > "Company".Length + 3)
					{
						columnsToSkip.Add(splittedCompanyID.Name);
					}

					if (isCircular)
					{
						foreach (string column in node.CircularLink.Link.GetColumnNamesFor(node.CircularLink.Direction.Destination()))
						{
							columnsToSkip.Add(column);
						}
					}

					//Skip columns which comes from one-to-one link
					foreach (var childRowExt in node.Children.Where(child => child.RelationToParent.Link is TableLinkRowExtension))
					{
						for (int i = 0; i < childRowExt.RelationToParent.Link.Columns.Count; i++)
						{
							columnsToSkip.Add(childRowExt.RelationToParent.Link.Columns[i].Item2);
						}
					}

					// Add throws if two layout nodes have the same full path.
					ColumnsToSkipWhenSavingChildren.Add(node.GetFullPath('/'), columnsToSkip);
				}
			}

			// Built after the skip sets, for every layout node, under the same path keys.
			NestedRows = Layout.ToDictionary(k => k.GetFullPath('/'), n => SchemaXmlLayout.GetNestedRows(Data, n));

			//Take data from root tables
			foreach (var technode in Layout.Root.Children)
			{
				PxDataTable table = Data.GetTable(technode.Name);
				var rows = table.Rows;

				// Root tables without rows produce no element at all.
				if (!rows.Any())
					continue;

				xs.WriteStartElement(table.Name);
				ColumnsToSkipWhenSavingChildren.TryGetValue(technode.GetFullPath('/'), out var skipColumns);
				writeDataNode(xs, table.Header, technode, skipColumns, rows);
				xs.WriteEndElement(); //table.Name
			}

			xs.WriteEndElement();
		}

		/// <summary>
		/// Recursion stops silently past depth 20, so rows nested deeper are not written.
		/// </summary>
		private void writeDataNode(XmlWriter xs, TableHeader header, SchemaXmlLayout.Node tn, HashSet<string> columnsToExclude, IEnumerable<object[]> rows, bool shortForm = false, int depth = 0)
		{
			if (depth > 20)
				return;
			
			var rowColumns = header.Columns;
			int rowColumnsCount = header.Columns.Count;

			foreach (object[] row in rows)
			{
				List<Tuple<string, string>> longStringColumns = null; // columns that will be written separately as CDATA

				xs.WriteStartElement(shortForm ? header.Name : "row");

				for (int icol = 0; icol < rowColumnsCount; icol++)
				{
					TableColumn col = rowColumns[icol];

					// This is a case-insensitive linear scan of the skip set for every column of
					// every row.
					if (columnsToExclude.Contains(col.Name, StringComparer.OrdinalIgnoreCase))
						continue;

					object value = row[icol];
					// Null cells get no attribute, so a missing attribute means null.
					if (value == null)
						continue;

					if (value is PxDataReference)
						value = (value as PxDataReference).GetNewValue();

					string sval = valueToString(value, col);

					// Text longer than 1000 characters is held back and written as a CDATA
					// "column" element. Attributes must all be written before any child content,
					// so these elements follow the attribute loop.
					if (col.canHoldText() && sval.Length > 1000)
					{
						longStringColumns = longStringColumns ?? new List<Tuple<string, string>>();
						longStringColumns.Add(Tuple.Create(col.Name, sval));
						continue;
					}

					xs.WriteAttributeString(col.Name, sval);
				}

				if (longStringColumns != null)
				{
					foreach (var longColumn in longStringColumns)
					{
						xs.WriteStartElement("column");
						xs.WriteAttributeString("name", longColumn.Item1);

						xs.WriteCData(longColumn.Item2);
						xs.WriteEndElement();
					}
				}

				// Write child nodes
				foreach (SchemaXmlLayout.Node cn in tn.Children)
				{
					PxDataTable ctable = Data.GetTable(cn.Name);

					// Here a child counts as circular when it has neither a circular link nor a
					// link name. Such children, and row-extension children, are written in short
					// form: each row becomes an element named after its table, with no wrapping
					// table element.
					bool isCircular = cn.CircularLink == null && cn.LinkName == null;
					bool shortFormChild = cn.RelationToParent.Link is TableLinkRowExtension || isCircular;

					// Nothing is written for a child node when it has no lookup, when the current
					// row is not in that lookup, or when it has no child rows.
					if (NestedRows.TryGetValue(cn.GetFullPath('/'), out var rowLookup) && rowLookup != null && rowLookup.TryGetValue(row, out object[][] childRows) && childRows.Length > 0)
					{
						// A child node with rows but no skip set aborts the export with a
						// FileNotFoundException carrying the node path.
						if (!ColumnsToSkipWhenSavingChildren.TryGetValue(cn.GetFullPath('/'), out HashSet<string> skipColumns))
						{
							throw new FileNotFoundException(cn.GetFullPath('/'));
						}
						if (shortFormChild)
						{
							writeDataNode(xs, ctable.Header, cn, skipColumns, childRows, true, depth + 1);
						}
						else
						{
							xs.WriteStartElement(ctable.Name);
							if (!String.IsNullOrWhiteSpace(cn.LinkName))
							{
								xs.WriteAttributeString("linkname", cn.LinkName);
							}

							writeDataNode(xs, ctable.Header, cn, skipColumns, childRows, false, depth + 1);
							xs.WriteEndElement(); //ctable.Name
						}
					}
				}

				if (tn.CircularLink != null)
				{
					// Self-referencing child rows are stored under the node's path followed by '/'
					// and its own name.
					var nodePath = tn.GetFullPath('/') + "/" + tn.Name;
					if (NestedRows.TryGetValue(nodePath, out Dictionary<object[], object[][]> rowLookup))
					{
						if (!ColumnsToSkipWhenSavingChildren.TryGetValue(nodePath, out HashSet<string> skipColumns))
						{
							throw new FileNotFoundException(nodePath);
						}
						if (rowLookup.TryGetValue(row, out object[][] childRows) && childRows.Length > 0)
						{
							// A row listed among its own children is filtered out so it is not
							// written inside itself. Longer cycles are bounded only by the depth
							// limit.
							writeDataNode(xs, header, tn, skipColumns, childRows.Where(r => r != row).ToArray(), true, depth + 1);
						}
					}
				}

				xs.WriteEndElement(); //row
			}
		}

		/// <summary>
		/// Any cast or conversion failure is rethrown as a plain Exception naming the SQL type and
		/// value, and the original exception is not kept.
		/// </summary>
		public static string valueToString(object p, TableColumn col)
		{
			string val;
			try
			{
				StringBuilder sb;

				SqlDbType type = col.Type;
				switch (type)
				{
					case SqlDbType.Bit:
						// Only a boxed true gives "1"; any other value, including the integer 1,
						// gives "0".
						val = true.Equals(p) ? "1" : "0";
						break;
					case SqlDbType.Date:
						val = ((DateTime)p).ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo);
						break;
					case SqlDbType.SmallDateTime:
						// Seconds are always written as 00.
						val = ((DateTime)p).ToString("yyyy-MM-dd HH:mm:00", DateTimeFormatInfo.InvariantInfo);
						break;
					case SqlDbType.DateTime:
					case SqlDbType.DateTime2:
						// FFF drops trailing zero digits: 12:30:05.120 gives "12:30:05.12", and a
						// zero fraction drops the decimal point as well, giving "12:30:05".
						val = ((DateTime)p).ToString("yyyy-MM-dd HH:mm:ss.FFF", DateTimeFormatInfo.InvariantInfo);
						break;
					case SqlDbType.Binary:
					case SqlDbType.VarBinary:
						// Bytes become uppercase hex after "0x", so {0x0A, 0xFF} gives "0x0AFF"
						// and an empty array gives "0x".
						sb = new StringBuilder("0x");
						byte[] arr = (byte[])p;
						foreach (var b in arr)
						{
							sb.Append(b.ToString("X2"));
						}
						val = sb.ToString();
						break;
					case SqlDbType.Decimal:
						val = ((decimal)p).ToString(CultureInfo.InvariantCulture.NumberFormat);
						break;
					case SqlDbType.Float:
						val = ((double)p).ToString(CultureInfo.InvariantCulture.NumberFormat);
						break;
					case SqlDbType.Real:
						val = Convert.ToSingle(p).ToString(CultureInfo.InvariantCulture.NumberFormat);
						break;
					case SqlDbType.UniqueIdentifier:
						// A value that is not a Guid is written as Guid.Empty in "D" format.
						val = ((p is Guid g) ? g : Guid.Empty).ToString("D");
						break;
					case SqlDbType.BigInt:
						// Convert accepts other numeric or string inputs, and out-of-range values
						// overflow into the generic exception above.
						val = Convert.ToInt64(p, CultureInfo.InvariantCulture.NumberFormat).ToString(CultureInfo.InvariantCulture.NumberFormat);
						break;
					case SqlDbType.Int:
						val = Convert.ToInt32(p, CultureInfo.InvariantCulture.NumberFormat).ToString(CultureInfo.InvariantCulture.NumberFormat);
						break;
					case SqlDbType.SmallInt:
						val = Convert.ToInt16(p, CultureInfo.InvariantCulture.NumberFormat).ToString(CultureInfo.InvariantCulture.NumberFormat);
						break;
					case SqlDbType.TinyInt:
						val = Convert.ToByte(p, CultureInfo.InvariantCulture.NumberFormat).ToString(CultureInfo.InvariantCulture.NumberFormat);
						break;
					default:
						// In the default case, references are written with their old value.
						if (p is PxDataReference pdr)
						{
							val = pdr.GetOldValue().ToString();
						}
						else
						{
							val = p.ToString();
						}
						break;
				}
			}
			catch (Exception)
			{
				throw new Exception(String.Format("Can't convert value to string. Sqltype: {0}, value: {1}", col.Type, p));
			}

			return val;
		}

	}
}
