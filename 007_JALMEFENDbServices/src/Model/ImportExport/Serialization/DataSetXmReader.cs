using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport.Links;
using JALMEFEN.DbServices.Model.Schema;

namespace JALMEFEN.DbServices.Model.ImportExport.Serialization
{
	/// <summary>
	/// Reader for XML files written by DataSetXmlWriter: a &lt;data-set&gt; with an optional
	/// &lt;schema&gt;, the relations, the &lt;layout&gt; of nested tables and the nested &lt;data&gt;.
	/// Columns the writer leaves out of nested rows are restored through the links to the parent
	/// rows; the identity of the root table gets a reference to be filled on insert.
	/// </summary>
	public class DataSetXmReader
	{
		/// <summary>
		/// Rows read from the file, one table for every table of the layout.
		/// </summary>
		public PxDataSet DataSet { get; private set; }

		public ExportTemplate Relations { get; private set; }

		public SchemaXmlLayout Layout { get; private set; }

		private readonly IDataSchema schema;
		private readonly bool throwOnDuplicateRows;

		private readonly Dictionary<string, TableHeader> tablesFromXml = new Dictionary<string, TableHeader>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, TableHeader> headers = new Dictionary<string, TableHeader>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, List<object[]>> rowsByTable = new Dictionary<string, List<object[]>>(StringComparer.OrdinalIgnoreCase);
		private readonly List<string> tableOrder = new List<string>();
		private readonly Queue<Tuple<XElement, SchemaXmlLayout.Node, object[]>> recursiveCopies = new Queue<Tuple<XElement, SchemaXmlLayout.Node, object[]>>();

		private static readonly XmlReaderSettings ReaderSettings = new XmlReaderSettings { CheckCharacters = false, DtdProcessing = DtdProcessing.Prohibit };

		/// <summary>
		/// Reads a data set file. Tables are taken from the schema given, then from the schema saved
		/// in the file. With throwOnDuplicateRows, rows that repeat a unique key of their table throw;
		/// otherwise they are kept for the caller to report.
		/// </summary>
		public DataSetXmReader(string fileName, IDataSchema schema, bool throwOnDuplicateRows)
			: this(schema, throwOnDuplicateRows)
		{
			using (var reader = XmlReader.Create(fileName, ReaderSettings))
			{
				read(XDocument.Load(reader).Root);
			}
		}

		public DataSetXmReader(byte[] contents, IDataSchema schema, bool throwOnDuplicateRows)
			: this(schema, throwOnDuplicateRows)
		{
			using (var stream = new MemoryStream(contents))
			using (var reader = XmlReader.Create(stream, ReaderSettings))
			{
				read(XDocument.Load(reader).Root);
			}
		}

		/// <summary>
		/// The element is either the data set or an element holding it, as DataSetXmlWriter.AppendTo
		/// leaves it.
		/// </summary>
		public DataSetXmReader(XmlElement element, IDataSchema schema, bool throwOnDuplicateRows)
			: this(schema, throwOnDuplicateRows)
		{
			XElement xElement;
			using (var reader = new XmlNodeReader(element))
			{
				xElement = XElement.Load(reader);
			}
			read(xElement.Name.LocalName == DataSetElement ? xElement : xElement.Element(DataSetElement));
		}

		private DataSetXmReader(IDataSchema schema, bool throwOnDuplicateRows)
		{
			this.schema = schema;
			this.throwOnDuplicateRows = throwOnDuplicateRows;
		}

		private const string DataSetElement = "data-set";

		private void read(XElement xDataSet)
		{
			if (xDataSet == null || xDataSet.Name.LocalName != DataSetElement)
				throw new InvalidOperationException(MsgNotLocalizable.CantLoadXml);

			var xSchema = xDataSet.Element("schema");
			if (xSchema != null)
			{
				foreach (var xTable in xSchema.Elements())
				{
					var th = SchemaXmlReader.ReadTableFromXml(xTable);
					tablesFromXml[th.Name] = th;
				}
			}

			var xRelations = xDataSet.Element(ExportTemplate.XmlSerializer.RelationsElement);
			if (xRelations == null)
				throw new InvalidOperationException(MsgNotLocalizable.CantLoadXml);
			Relations = ExportTemplate.XmlSerializer.Read(xRelations);

			var xLayout = xDataSet.Element("layout");
			Layout = xLayout != null
				? SchemaXmlLayout.XmlReader.ReadLayout(xLayout, Relations)
				: SchemaXmlLayout.fromExportTemplate(Relations);

			// every table of the layout gets a table in the data set, even without rows
			foreach (var node in Layout.Root.Children)
			{
				registerTables(node);
			}

			var xData = xDataSet.Element("data");
			if (xData != null)
			{
				foreach (var xTable in xData.Elements())
				{
					var node = Layout.Root.Children.FirstOrDefault(n => sameName(n.Name, xTable.Name.LocalName))
					           ?? new SchemaXmlLayout.Node(xTable.Name.LocalName);
					var th = getHeader(node.Name, true);
					foreach (var xRow in xTable.Elements("row"))
					{
						readRow(xRow, node, th, null, null, null);
					}
				}
			}

			// recursive copies are matched once every row is at its own place
			while (recursiveCopies.Count > 0)
			{
				readRecursiveCopy(recursiveCopies.Dequeue());
			}

			DataSet = new PxDataSet();
			foreach (var tableName in tableOrder)
			{
				var th = headers[tableName];
				var table = new PxDataTable(th);
				foreach (var row in rowsByTable[tableName])
				{
					if (!table.AddRowSkipIfDuplicate(row))
					{
						if (throwOnDuplicateRows)
							throw new InvalidOperationException(string.Format("The {0} table contains duplicate rows: {1}", th.Name, PxDataRows.RowProjectionToStringStatic(row)));
						table.AddRow(row);
					}
				}
				DataSet.Add(table);
			}
		}

		private void registerTables(SchemaXmlLayout.Node node)
		{
			getHeader(node.Name, false);
			foreach (var child in node.Children)
			{
				registerTables(child);
			}
		}

		/// <summary>
		/// Header of the table, from the schema given or else from the file; the same instance for
		/// every call. Throws for a table in neither when required.
		/// </summary>
		private TableHeader getHeader(string tableName, bool required)
		{
			if (headers.TryGetValue(tableName, out var th))
				return th;

			th = schema?.GetTable(tableName);
			if (th == null)
				tablesFromXml.TryGetValue(tableName, out th);
			if (th == null)
			{
				if (required)
					throw new InvalidOperationException(MsgNotLocalizable.TableFromXmlNotInSchema.format(tableName));
				return null;
			}

			headers.Add(tableName, th);
			rowsByTable.Add(tableName, new List<object[]>());
			tableOrder.Add(tableName);
			return th;
		}

		/// <summary>
		/// Reads one row with its nested rows. Attributes and &lt;column&gt; elements are values;
		/// other elements are nested tables: a wrapper named after the table holding &lt;row&gt;
		/// elements, rows written directly as elements named after the table (row extensions and
		/// children without link name or recursion), or recursive copies of rows of the same
		/// table, which are left for readRecursiveCopy.
		/// </summary>
		private void readRow(XElement xRow, SchemaXmlLayout.Node node, TableHeader th, object[] parentRow, TableHeader parentHeader, LinkAndItsDirection relation)
		{
			var row = readValues(xRow, th, out var nested);

			if (sameName(th.Name, Relations.RootTable) && !string.IsNullOrEmpty(Relations.RootTableIdentity))
			{
				int ixIdentity = th.IndexOfColumn(Relations.RootTableIdentity);
				if (ixIdentity >= 0 && row[ixIdentity] == null)
					row[ixIdentity] = new PxDataReferenceIdentity();
			}

			if (relation != null)
				relation.Link.LinkRowToParent(th, parentRow, parentHeader, row);

			rowsByTable[th.Name].Add(row);

			foreach (var elt in nested)
			{
				string name = elt.Name.LocalName;
				var candidates = node.Children.Where(c => sameName(c.Name, name)).ToList();

				string linkName = elt.Attribute("linkname")?.Value ?? string.Empty;
				var wrapped = candidates.FirstOrDefault(c => !isShortForm(c) && sameName(c.LinkName ?? string.Empty, linkName));
				if (wrapped != null)
				{
					var childHeader = getHeader(wrapped.Name, true);
					foreach (var xChildRow in elt.Elements("row"))
					{
						readRow(xChildRow, wrapped, childHeader, row, th, wrapped.RelationToParent);
					}
					continue;
				}

				var shortForm = candidates.FirstOrDefault(isShortForm);
				if (shortForm != null)
				{
					readRow(elt, shortForm, getHeader(shortForm.Name, true), row, th, shortForm.RelationToParent);
					continue;
				}

				if (node.CircularLink != null && sameName(node.Name, name))
				{
					recursiveCopies.Enqueue(Tuple.Create(elt, node, row));
					continue;
				}

				throw new InvalidOperationException(string.Format("The element {0} nested in a row of the {1} table does not match the layout", name, th.Name));
			}
		}

		/// <summary>
		/// Values of the row from its attributes and &lt;column&gt; elements; the other elements are
		/// given back as nested.
		/// </summary>
		private static object[] readValues(XElement xRow, TableHeader th, out List<XElement> nested)
		{
			var row = new object[th.Columns.Count];

			foreach (var attr in xRow.Attributes())
			{
				if (attr.IsNamespaceDeclaration)
					continue;
				int ix = th.IndexOfColumn(attr.Name.LocalName);
				if (ix >= 0)
					row[ix] = ValueFromString(attr.Value, th.Columns[ix]);
			}

			nested = new List<XElement>();
			foreach (var elt in xRow.Elements())
			{
				if (elt.Name.LocalName == "column")
				{
					int ix = th.IndexOfColumn(elt.Attribute("name")?.Value ?? string.Empty);
					if (ix >= 0)
						row[ix] = ValueFromString(elt.Value, th.Columns[ix]);
				}
				else
				{
					nested.Add(elt);
				}
			}

			return row;
		}

		/// <summary>
		/// A row nested into a row of its own table through the recursive link is a copy of a row
		/// written at its own place, and so are the rows nested into the copy. The copy only links
		/// that row to the parent; a copy that matches no row is read as a new row.
		/// </summary>
		private void readRecursiveCopy(Tuple<XElement, SchemaXmlLayout.Node, object[]> copy)
		{
			var xRow = copy.Item1;
			var node = copy.Item2;
			var parentRow = copy.Item3;
			var th = headers[node.Name];
			var relation = node.CircularLink.Invert();

			var values = readValues(xRow, th, out var nested);
			var original = rowsByTable[node.Name].FirstOrDefault(r => r != parentRow && isSameRow(r, values));
			if (original == null)
			{
				readRow(xRow, node, th, parentRow, th, relation);
				return;
			}

			relation.Link.LinkRowToParent(th, parentRow, th, original);
			foreach (var elt in nested.Where(e => sameName(e.Name.LocalName, node.Name)))
			{
				recursiveCopies.Enqueue(Tuple.Create(elt, node, original));
			}
		}

		/// <summary>
		/// The rows agree on every column that has a plain value in both, and there is one at least.
		/// </summary>
		private static bool isSameRow(object[] row, object[] values)
		{
			int compared = 0;
			for (int i = 0; i < values.Length; i++)
			{
				if (values[i] == null || row[i] == null || row[i] is PxDataReference)
					continue;
				bool equal = values[i] is byte[] a && row[i] is byte[] b ? a.SequenceEqual(b) : values[i].Equals(row[i]);
				if (!equal)
					return false;
				compared++;
			}
			return compared > 0;
		}

		/// <summary>
		/// Children the writer puts directly into the parent row, without a wrapper.
		/// </summary>
		private static bool isShortForm(SchemaXmlLayout.Node child)
		{
			return child.RelationToParent?.Link is TableLinkRowExtension || (child.CircularLink == null && child.LinkName == null);
		}

		private static bool sameName(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Inverse of DataSetXmlWriter.valueToString: Bit as "1"/"0", dates as "yyyy-MM-dd[ HH:mm:ss.FFF]",
		/// binaries as "0x" and hex digits, numbers in invariant culture, Guids in any standard form,
		/// text as is. Null gives null, and so does a blank string for a column that is not text.
		/// </summary>
		public static object ValueFromString(string value, TableColumn col)
		{
			if (value == null)
				return null;

			SqlDbType type = col.Type;
			if (string.IsNullOrWhiteSpace(value) && col.SystemType != typeof(string) && col.SystemType != typeof(object))
				return null;

			try
			{
				string text = value.Trim();
				switch (type)
				{
					case SqlDbType.Bit:
						if (text == "1")
							return true;
						if (text == "0")
							return false;
						return bool.Parse(text);
					case SqlDbType.TinyInt:
						return byte.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
					case SqlDbType.SmallInt:
						return short.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
					case SqlDbType.Int:
						return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
					case SqlDbType.BigInt:
						return long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
					case SqlDbType.Decimal:
					case SqlDbType.Money:
					case SqlDbType.SmallMoney:
						return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
					case SqlDbType.Float:
						return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
					case SqlDbType.Real:
						return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
					case SqlDbType.Date:
					case SqlDbType.SmallDateTime:
					case SqlDbType.DateTime:
					case SqlDbType.DateTime2:
						return parseDateTime(text);
					case SqlDbType.Time:
						if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var time))
							return time;
						return parseDateTime(text);
					case SqlDbType.DateTimeOffset:
						return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
					case SqlDbType.UniqueIdentifier:
						return Guid.Parse(text);
					case SqlDbType.Binary:
					case SqlDbType.VarBinary:
					case SqlDbType.Image:
					case SqlDbType.Timestamp:
						return parseBinary(text);
					default:
						return value;
				}
			}
			catch (Exception ex)
			{
				throw new FormatException(String.Format("Can't convert string to value. Sqltype: {0}, column: {1}, value: {2}", col.Type, col.Name, value), ex);
			}
		}

		private static readonly string[] DateTimeFormats =
		{
			"yyyy-MM-dd HH:mm:ss.FFFFFFF",
			"yyyy-MM-dd HH:mm:ss",
			"yyyy-MM-dd HH:mm",
			"yyyy-MM-dd",
		};

		private static DateTime parseDateTime(string text)
		{
			if (DateTime.TryParseExact(text, DateTimeFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out var result))
				return result;
			return DateTime.Parse(text, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None);
		}

		private static byte[] parseBinary(string text)
		{
			if (!text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				throw new FormatException("Binary values start with 0x");
			return Convert.FromHexString(text.AsSpan(2));
		}
	}
}
