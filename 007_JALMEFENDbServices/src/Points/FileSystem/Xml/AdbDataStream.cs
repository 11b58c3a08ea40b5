/*
 * Reads and writes tables as XML documents with a root data element that holds a table-header
 * element and then a rows element of row or delete elements. PxXmlWriter turns each value into an
 * attribute, base64-encoded when it holds characters XML cannot carry, or into a nested column
 * element with CDATA when the text is long. PxXmlReader reverses this: readRow rebuilds one value
 * array per element, fills defaults and sets the company-mask and timestamp columns. When opened
 * from a file, the reader also lists "name.partN" files next to it, and hasMoreData moves through
 * them in part order after the main file ends. The writer produces such part files when asked to
 * append to an existing file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using static JALMEFEN.DbServices.Model.ValrirexDb;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport.Serialization;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.FileSystem;
using System.Xml;
using System.Xml.Linq;

namespace JALMEFEN.DbServices.Points.FileSystem.Xml
{
	/// <summary>
	/// Reads rows one at a time: hasMoreData must be checked before each readRow, since it is what
	/// moves to the next part file.
	/// </summary>
	public class PxXmlReader : FileReader, IDisposable
	{
		XmlReader reader;
		readonly bool ownStream;

		Stream sm;
		private static readonly byte[] EmptyMask = new byte[0];
		private static readonly byte[] SimpleMask = new byte[] { 170 };
		/// <summary>
		/// A fixed value put into every TimeStamp column, since the writer never stores timestamps.
		/// </summary>
		private static readonly byte[] EmptyTs = new byte[] { 0, 0, 0, 0, 0, 0, 1, 0 };

		/// <summary>
		/// With CheckCharacters off, characters outside the XML character ranges do not make the
		/// reader throw.
		/// </summary>
		private static XmlReaderSettings readerSettings = new XmlReaderSettings() { CheckCharacters = false };
		TableHeader header;
		/// <summary>If we have parts ("file.part2", "file.part3") then we subtract by 1
		/// and decide where to look for next file to read. Look for "b.part{++IndexFileBeingRead}.ext"</summary>
		private int iFileBeingRead = -1;
		/// <summary>
		/// Part files found when the reader was opened from a file; it stays null for a reader
		/// built on a stream, so no parts are read.
		/// </summary>
		private readonly List<string> existingPartFiles;

		/// <summary>
		/// A missing file gives the shared NotExistingFile instance instead of an exception.
		/// </summary>
		public static FileReader Create(string fileName, FileSystemOptions options)
		{
			if (!File.Exists(fileName))
				return NotExistingFile.Instance;
			return new PxXmlReader(fileName);
		}

		private PxXmlReader(string fileName)
		{
			this.ownStream = true;
			
			// search for all parts, before processing the main "file.xml"
			var ext = Path.GetExtension(fileName);
			var fNameNoExt = Path.GetFileNameWithoutExtension(fileName);
			// Parts are listed once at open time and ordered by their part number.
			this.existingPartFiles = Directory
				.EnumerateFiles(Path.GetDirectoryName(fileName), fNameNoExt + ".part*" + ext)
				.OrderBy(f => partNumber(f, fNameNoExt))
				.ToList();
			// Only the main file is opened here; the parts are opened later by hasMoreData.
			openReadFile(fileName);
		}

		/// <summary>
		/// Reads the number after "&lt;name&gt;.part" (five characters). Example: "orders.part12"
		/// gives 12, so part10 sorts after part2; a suffix that is not a number gives int.MaxValue
		/// and sorts last.
		/// </summary>
		private static int partNumber(string path, string fNameNoExt)
		{
			var name = Path.GetFileNameWithoutExtension(path);
			int n;
			return int.TryParse(name.Substring(Math.Min(name.Length, fNameNoExt.Length + 5)), out n) ? n : int.MaxValue;
		}

		void openReadFile(string fileName)
		{
			this.sm = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			this.reader = XmlReader.Create(sm, readerSettings);
			tryReadHeader();
		}

		public PxXmlReader(Stream stream, bool ownStream = false)
		{
			// The stream is rewound to the start, so a stream just filled by a writer can be read
			// back.
			this.sm = stream; sm.Position = 0;
			this.reader = XmlReader.Create(sm, readerSettings);
			this.ownStream = ownStream;

			tryReadHeader();
		}

		/// <summary>
		/// Skips the root element, reads the first child element as the table header, and then
		/// moves into the element that follows it, which the writer makes the rows element,
		/// stopping at its first row. It returns false when the document ends before any header.
		/// </summary>
		bool tryReadHeader()
		{ //ignore <data> tag
			reader.MoveToContent();
			while (reader.Read() && reader.NodeType != XmlNodeType.Element)
				/**/;
			if (reader.EOF)
				return false;

			var headerRead = SchemaXmlReader.ReadTableFromXml((XNode.ReadFrom(reader)) as XElement);
			// Part files repeat the header; only the main file's copy is kept.
			if (iFileBeingRead < 0)
				header = headerRead;

			//go to #1st <row>
			reader.MoveToContent();
			while (reader.Read() && reader.NodeType != XmlNodeType.Element)
				/**/;

			return true;
		}

		public object[] readRow(List<TableColumn> cols, Dictionary<string, int> indexByName)
		{
			object[] ret = new object[cols.Count];
			bool hasAnyValue = false;
			// The element name decides the company mask: a "delete" element gets an empty mask and
			// "row" gets the simple mask, matching how the writer chooses the element name.
			bool insertMode = !reader.Name.Equals("row");

			// Read attributes in tag "tag"
			if (reader.HasAttributes)
			{
				while (reader.MoveToNextAttribute())
				{
					string name = reader.Name;
					string value = reader.Value;
					
					// The writer prefixes the column name with "b64__" when the value is
					// base64-encoded UTF-8 text.
					var isBase64 = name.StartsWith("b64__");
					if (isBase64)
					{
						name = name.Substring(5);
						value = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));						
					}

					// A column name not in indexByName makes the dictionary lookup throw.
					int ix = indexByName[name];
					var c = cols[ix];
					ret[ix] = DataSetXmReader.ValueFromString(value, c);
					hasAnyValue = true;
				}
			}
			// change level to read elements
			reader.Read();
			// skip WhiteSpaces
			reader.MoveToContent();

			while (reader.NodeType == XmlNodeType.Element && reader.Name == "column")
			{
				string colName = null;
				bool colIsBase64 = false; 
				if (reader.HasAttributes)
				{
					while (reader.MoveToNextAttribute())
					{
						if (reader.Name.Equals("name", StringComparison.OrdinalIgnoreCase))
							colName = reader.Value;
						else if (reader.Name.Equals("encoding", StringComparison.OrdinalIgnoreCase))
							colIsBase64 = reader.Value == "base64";
					}
				}

				int ix = indexByName[colName];
				TableColumn c = cols[ix];
				ret[ix] = DataSetXmReader.ValueFromString(reader.Value, c);

				string valueFromCData = null;
				reader.Read();
				// CDATA sections are joined, each decoded by itself when the column's encoding is
				// base64.
				while (reader.NodeType == XmlNodeType.CDATA)
				{
					var sectionText = colIsBase64 ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(reader.Value)) : reader.Value;
					valueFromCData = (valueFromCData == null) ? sectionText : valueFromCData + sectionText;
					reader.Read();
					reader.MoveToContent();
				}
				// A plain text node is used instead of any CDATA read before it.
				if (reader.NodeType == XmlNodeType.Text)
				{
					valueFromCData = reader.Value;
					reader.Read();
					reader.MoveToContent();
				}

				ret[ix] = DataSetXmReader.ValueFromString(valueFromCData, c);
				hasAnyValue = true;
				if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "column")
				{
					reader.ReadEndElement();
					reader.MoveToContent();
				}
			}

			// When a row has no values at all, every column with role None must be nullable, or
			// reading stops with an exception.
			if (!hasAnyValue)
			{
				//not for insert/update: an element <date tablename="Whatever"/>
				if (!cols.Where(c => c.Role == ColumnRole.None).All(c=>c.IsNullable))
					throw new InvalidOperationException(string.Format("The '{0}' table contains non-nullable columns, yet no attributes or nested elements to fill them were found on tag 'row', file part {1}", header==null?"(null)":header.Name, iFileBeingRead));
			}

			if (reader.NodeType == XmlNodeType.EndElement && (reader.Name == "row" || reader.Name == "delete"))
				reader.ReadEndElement();

			// Missing values in non-nullable columns get the column's default; the mask and
			// timestamp columns are always overwritten, whatever the file held.
			for (int i = 0; i < cols.Count; i++)
			{
				TableColumn c = cols[i];

				if (!c.IsNullable && object.Equals(ret[i], null))
				{
					ret[i] = c.GetDefaultValue();
				}
				if (c.Role == ColumnRole.CompanyMask)
				{
					// imitate the fact of deleted record: base.PutRow(m_Row, false, false, new byte[0]);
					// insertMode = (reader.Name != row)
					ret[i] = insertMode ? EmptyMask : SimpleMask;
				}
				if (c.Role == ColumnRole.TimeStamp)
				{
					ret[i] = EmptyTs;
				}
			}

			reader.MoveToContent();
			// After the last row the reader stands on the end of rows; reading past it and the end
			// of data brings the reader to EOF, which hasMoreData checks.
			if (reader.NodeType == XmlNodeType.EndElement)
			{
				reader.ReadEndElement();
				reader.ReadEndElement();
				reader.MoveToContent();
			}

			return ret;
		}

		/// <summary>
		/// Loops because a part file may end right after its header; each finished file is closed
		/// before the next part is opened. It returns false once all parts are used.
		/// </summary>
		public bool hasMoreData()
		{
			while (true)
			{
				if (!reader.EOF)
					return true;
				iFileBeingRead++;
				if (existingPartFiles == null || iFileBeingRead >= existingPartFiles.Count)
					return false;
				Dispose();
				openReadFile(existingPartFiles[iFileBeingRead]);
			}
		}

		public bool hasHeader() { return header != null; }
		public TableHeader GetHeader() { return this.header; }

		/// <summary>
		/// A stream passed in by the caller is left open unless ownStream was set.
		/// </summary>
		public void Dispose()
		{
			if (this.reader != null)
				this.reader.Close();
			if (this.sm != null && this.ownStream)
				this.sm.Dispose();
		}
	}

	/// <summary>
	/// Writes the header and the rows element lazily with the first row. Open elements are closed
	/// when Dispose closes the XmlWriter, which XmlWriter.Close does for any open elements.
	/// </summary>
	public class PxXmlWriter : FileWriter, IDisposable
	{
		readonly string pathName;
		XmlWriter _writer;
		readonly bool ownStream;

		FileSystemOptions options;
		Stream sm;
		private int iRow = 0;
		public bool Append = false;

		public static FileWriter Create(string pathName, FileSystemOptions options, bool lazyFileCreation, bool appendToFile = false)
		{
			// Appending never touches an existing file: the rows go to the first free "name.partN"
			// file, which the reader later picks up as a part.
			if (appendToFile)
				pathName = findNextFreeFilename(pathName);
			PxXmlWriter ret = new PxXmlWriter(pathName, appendToFile) { options = options };
			if (!lazyFileCreation)
				ret.ensureFileIsCreated();
			return ret;
		}

		/// <summary>
		/// Tries part1 up to part999 and throws if all of them exist.
		/// </summary>
		static string findNextFreeFilename(string pathName)
		{
			if (!File.Exists(pathName))
				return pathName;

			var folderName = Path.GetDirectoryName(pathName);
			var fNameNoExt = Path.GetFileNameWithoutExtension(pathName);
			var ext = Path.GetExtension(pathName);
			for (int iTry = 1; iTry < 1000; iTry++)
			{
				var fName = fNameNoExt + ".part" + iTry.ToString() + ext;
				var ret = Path.Combine(folderName, fName);
				if (!File.Exists(ret))
					return ret;
			}
			throw new FileNotFoundException("Could not find a free filename for " + pathName);
		}

		public PxXmlWriter(string pathName, bool appendToFile = false)
		{
			this.pathName = pathName;
			this.Append = appendToFile;
			this.ownStream = true;
		}

		/// <summary>
		/// A writer on a stream starts the data element at once and never creates a file.
		/// </summary>
		public PxXmlWriter(Stream stream,bool closeStreamOnDispose=false)
		{
			this.sm = stream;
			this.ownStream = closeStreamOnDispose;
			this.pathName = null;
			createWriter();
		}

		void createWriter()
		{
			// With CheckCharacters off, values go out without character checks; values that need
			// it were already base64-encoded.
			var settings = new XmlWriterSettings() { Indent = true, IndentChars = "\t", CheckCharacters = false};
			this._writer = XmlWriter.Create(sm, settings);
			this._writer.WriteStartElement("data");
		}

		void WriteHeader()
		{
			ensureFileIsCreated();
			XElement xTable = SchemaXmlWriter.TableHeaderToXml(this.Header);
			xTable.WriteTo(this._writer);
		}

		public void ensureFileIsCreated()
		{
			if (sm != null)
				return;
			if (!this.Append)
				File.Delete(pathName);
			this.sm = new FileStream(pathName, (Append) ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
			createWriter();
		}

		private TableHeader _header;
		public TableHeader Header
		{
			get { return this._header; }
			set
			{
				// The header can be changed only until the first row has been written.
				if (_writer != null && iRow > 0)
					throw new InvalidOperationException("Headers already written");
				this._header = value;
			}
		}

		private int ixCompanyMask = -1;

		public void writeSingleRow(object[] row, List<TableColumn> columns)
		{
			ensureFileIsCreated();
			// The first row triggers the header, looks up the company-mask column once, and opens
			// the rows element.
			if (iRow++ == 0)
			{
				this.WriteHeader();
				this.ixCompanyMask = columns.FindIndex(c => c.Role == ColumnRole.CompanyMask);
				this._writer.WriteStartElement("rows");
			}

			// have it a element if too long
			List<Tuple<string, string>> valuesFromElements = null;
			// A null or empty company mask turns the row into a delete element.
			bool deleteRow = ixCompanyMask >= 0 && (row[ixCompanyMask] == null || row[ixCompanyMask] is byte[] && (row[ixCompanyMask] as byte[]).Length == 0);
			_writer.WriteStartElement(deleteRow ? "delete" : "row");
			for (int i = 0; i < row.Length; i++)
			{
				TableColumn c = columns[i];
				var value = row[i];
				// Null values are left out; the reader then sees them as null and fills defaults
				// for non-nullable columns.
				if (value == null)
					continue;
				if (c.Role == ColumnRole.CompanyMask || c.Role == ColumnRole.TimeStamp)
					continue; //we want to skip writing these columns
				// CompanyID is written only when the ForceWriteCompanyIdColumn option is set.
				if (c.Role == ColumnRole.CompanyID && !options.HasFlag(FileSystemOptions.ForceWriteCompanyIdColumn))
					continue; 

				string toWrite = DataSetXmlWriter.valueToString(value, c);
				// Text longer than 1000 characters is held back, because attributes must be
				// written before any child element; such values become column elements after the
				// loop.
				if (c.canHoldText() && toWrite.Length > 1000)
				{
					valuesFromElements = valuesFromElements ?? new List<Tuple<string, string>>();
					valuesFromElements.Add(Tuple.Create(c.Name, toWrite));
				}
				else
				{
					if (needsBase64(toWrite))
					{
						this._writer.WriteAttributeString("b64__" + c.Name, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(toWrite)));
					}
					else
					{
						this._writer.WriteAttributeString(c.Name, toWrite);
					}
				}
			}
			//write text node
			if (valuesFromElements != null)
				foreach (var val in valuesFromElements)
				{
					// Each long value becomes a column element with its name and, if needed, an
					// encoding of base64 around a CDATA section.
					this._writer.WriteStartElement("column");
					this._writer.WriteAttributeString("name", val.Item1);
					var toWrite = val.Item2;
					if (needsBase64(toWrite))
					{
						this._writer.WriteAttributeString("encoding", "base64");
						this._writer.WriteCData(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(toWrite)));
					}
					else
						this._writer.WriteCData(toWrite);
					this._writer.WriteEndElement();
				}

			this._writer.WriteEndElement();
		}

		/// <summary>Check the input string for characters local to us so we need to write it as base64 in the XML</summary>
		public static bool needsBase64(string toWrite)
		{
			var l = toWrite.Length;
			for (Int32 i = 0; i < l; i++)
			{
				var c = toWrite[i];
				// Returns true for any character outside the XML 1.0 ranges: tab, newline,
				// carriage return, 0x20 to 0xD7FF and 0xE000 to 0xFFFD. A char never exceeds
				// 0xFFFF, so surrogate code units, and with them characters outside the Basic
				// Multilingual Plane, also give true. For example 0x01 gives true and a tab gives
				// false.
				if (c < 0x20 || c > 0xD7FF)
					if (c != 0x09 && c != 0x0A && c != 0x0D)
						if (c < 0xE000 || c > 0xFFFD)
							if (c < 0x10000 || c > 0x10FFFF)
								return true;
			}
			return false;
		}

		/// <summary>
		/// The stream is closed only when this writer owns it; a caller's stream stays open
		/// otherwise.
		/// </summary>
		public void Dispose()
		{
			if (_writer != null)
			{
				this._writer.Flush();
				this._writer.Close();
			}
			if (this.ownStream && this.sm != null)
				this.sm.Close();
		}
	}
}
