/*
 * Writes table rows to a comma-separated text file in the escaping style of the MySQL importer. A
 * caller gets a writer from Create, may set Header, and then calls writeSingleRow once per row.
 * The first call opens the file and writes a line of column names before the first record.
 * writeColumn picks the text form of each value from the column's SqlDbType. Strings and binary
 * data go through writeBytes, which puts quotes around them and escapes them. Dispose flushes and
 * closes the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.FileSystem;

namespace JALMEFEN.DbServices.Points.FileSystem.Csv4Mysql
{
	/// <summary>Saves CSV attending the MySQL importer specifics on how to escape data.</summary>
	public class Csv4MysqlWriter : FileWriter, IDisposable
	{
		/// <summary>
		/// These four constants set the file's format: fields are split by commas, each record ends
		/// with a newline, strings and binary values sit in single quotes, and a backslash escapes
		/// special bytes.
		/// </summary>
		public const char FIELDS_SEPARATOR = ',';
		public const char RECORD_SEPARATOR = '\n';
		public const char FIELD_ENCLOSE = '\'';
		public const char FIELD_ESCAPE = '\\';
		readonly string pathName;
		/// <summary>
		/// UTF-8 without a byte-order mark that throws on invalid data, so a string holding an
		/// unpaired surrogate raises an exception instead of being written with a replacement
		/// character.
		/// </summary>
		static readonly System.Text.Encoding _encodingUtf = new System.Text.UTF8Encoding(false, true);
		/// <summary>
		/// Written without quotes, while every string is put in quotes, so a string whose text is
		/// NULL comes out as 'NULL' and stays apart from a real null.
		/// </summary>
		readonly byte[] bytesNull = _encodingAscii.GetBytes("NULL");
		static readonly System.Text.Encoding _encodingAscii = new System.Text.ASCIIEncoding();
		readonly bool Append = false;
		FileStream sm;
		System.IO.BinaryWriter writer;

		/// <summary>
		/// When lazyFileCreation is false, the file is created at once, so a table with no rows
		/// still leaves a file; the header line is only written together with the first row.
		/// </summary>
		public static FileWriter Create(string pathName, FileSystemOptions options, bool lazyFileCreation, bool appendToFile = false)
		{
			var ret = new Csv4MysqlWriter(pathName, appendToFile);
			if (!lazyFileCreation)
				ret.ensureFileIsCreated();
			return ret;
		}

		public Csv4MysqlWriter(string pathName, bool appendToFile = false)
		{
			this.pathName = pathName;
			this.Append = appendToFile;
		}

		private TableHeader _header;
		public TableHeader Header
		{
			get { return this._header; }
			set
			{
				// The header can be changed only while the stream is empty; once any byte has been
				// written, the column names are fixed.
				if (this.writer != null && this.writer.BaseStream.Position > 0)
					throw new InvalidOperationException("Headers already written");
				this._header = value;
			}
		}

		/// <summary>
		/// Does nothing after the first call. Without append, an existing file is deleted and
		/// created again; with append, new bytes go after what the file already holds.
		/// FileShare.Read lets other readers open the file while it is being written.
		/// </summary>
		public void ensureFileIsCreated()
		{
			if (this.sm != null)
				return;
			if (!this.Append)
				System.IO.File.Delete(pathName);
			this.sm = new FileStream(pathName, (Append) ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
			this.writer = new BinaryWriter(sm);
		}

		/// <summary>
		/// Writes the column names on one line in UTF-8, without quotes or escapes. It is skipped
		/// in append mode, so an existing file keeps its single header line.
		/// </summary>
		void WriteHeader()
		{
			if (this.Append)
				return;
			if (this.writer.BaseStream.Position > 0)
				return;

			bool isFirstField = true;
			foreach (TableColumn tc in this._header.Columns)
			{
				if (isFirstField)
					isFirstField = false;
				else
					this.writer.Write(FIELDS_SEPARATOR);

				this.writer.Write(System.Text.Encoding.UTF8.GetBytes(tc.Name));
			}
			this.writer.Write(RECORD_SEPARATOR);
		}

		public void writeSingleRow(object[] row, List<TableColumn> columns)
		{
			this.ensureFileIsCreated();
			if (this.writer.BaseStream.Position == 0)
				this.WriteHeader();

			bool isFirstField = true;
			for (int i = 0; i < row.Length; i++)
			{
				if (columns[i].Type == SqlDbType.Timestamp)
					continue;
				if (isFirstField)
					isFirstField = false;
				else
					this.writer.Write(FIELDS_SEPARATOR);

				// A Timestamp column is skipped before any separator is written,
				// so the column is dropped without an empty field.
				if (!this.writeColumn(columns[i], row[i]))
					isFirstField = true;
			}
			this.writer.Write(RECORD_SEPARATOR);
		}

		/// <summary>
		/// Puts quotes around the bytes and puts a backslash before NUL, newline, quote and
		/// backslash. Example: the bytes a, 0x27, b become 'a\'b'.
		/// </summary>
		void writeBytes(byte[] data)
		{
			this.writer.Write(FIELD_ENCLOSE);
			for (int i = 0; i < data.Length; i++)
			{
				var b = data[i];
				switch (b)
				{
					// A NUL byte is written as the two characters backslash and 0, not as a raw
					// zero byte.
					case 0x0: this.writer.Write(FIELD_ESCAPE); b = (byte)'0'; break;
					case 0x0A: this.writer.Write(FIELD_ESCAPE); break;
					case (byte)FIELD_ENCLOSE: this.writer.Write(FIELD_ESCAPE); break;
					case (byte)FIELD_ESCAPE: this.writer.Write(FIELD_ESCAPE); break;
				}
				this.writer.Write(b);
			}
			this.writer.Write(FIELD_ENCLOSE);
		}

		bool writeColumn(TableColumn col, object value)
		{
			if (col.Type == SqlDbType.Timestamp)
				return false;

			// A null in any column that is not a timestamp is written as the bare NULL marker,
			// whatever the column's type.
			if (value == null)
			{
				writer.Write(this.bytesNull);
				return true;
			}

			switch (col.Type)
			{
				case SqlDbType.BigInt:
				case SqlDbType.Int:
				case SqlDbType.SmallInt:
				case SqlDbType.TinyInt:
					writer.Write(_encodingAscii.GetBytes(value.ToString()));
					break;
				case SqlDbType.NChar:
				case SqlDbType.NText:
				case SqlDbType.NVarChar:
					// Unicode types are encoded as UTF-8.
					writeBytes(_encodingUtf.GetBytes(value as string));
					break;
				case SqlDbType.Char:
				case SqlDbType.Text:
				case SqlDbType.VarChar:
					writeBytes(_encodingUtf.GetBytes(value as string));
					break;
				case SqlDbType.UniqueIdentifier:
					var guid = (value as Guid?);
					writer.Write(_encodingAscii.GetBytes(guid.ToString()));
					break;
				case SqlDbType.Bit:
					// Only a boxed true gives 1; any other value, including one that is not a
					// bool, gives 0.
					writer.Write(value.Equals(true) ? '1' : '0');
					break;
				case SqlDbType.Binary:
				case SqlDbType.Image:
				case SqlDbType.VarBinary:
					writeBytes(value as byte[]);
					break;
				case SqlDbType.DateTime:
				case SqlDbType.SmallDateTime:
				case SqlDbType.Date:
				case SqlDbType.Time:
				case SqlDbType.DateTime2:
					var dt = (value as DateTime?);
					// A TimeSpan in a date or time column uses the invariant "c" format, so 1 h 30
					// min is written as 01:30:00.
					if (dt == null && value is TimeSpan)
					{
						writer.Write(_encodingAscii.GetBytes(((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture)));
						break;
					}
					// A DateTime uses the invariant sortable pattern, with the date and time
					// joined by T and given to the second. A value that is neither a DateTime nor
					// a TimeSpan is written as NULL.
					writer.Write((dt == null)
						? bytesNull
						: _encodingAscii.GetBytes(dt.Value.ToString(CultureInfo.InvariantCulture.DateTimeFormat.SortableDateTimePattern)));
					break;
				case SqlDbType.Float:
					var dbl = (value as double?);
					// The invariant culture makes the decimal separator a dot in every locale, and
					// so for the decimal and real cases below as well.
					writer.Write((dbl == null) ? bytesNull : _encodingAscii.GetBytes(dbl.Value.ToString(CultureInfo.InvariantCulture)));
					break;
				case SqlDbType.Decimal:
					var dec = (value as decimal?);
					writer.Write((dec == null) ? bytesNull : _encodingAscii.GetBytes(dec.Value.ToString(CultureInfo.InvariantCulture)));
					break;
				case SqlDbType.Real:
					var flt = (value as float?);
					writer.Write((flt == null) ? bytesNull : _encodingAscii.GetBytes(flt.Value.ToString(CultureInfo.InvariantCulture)));
					break;
				// Any other SqlDbType stops writing with an exception that names the type and the
				// column; the comma before this field has already been written.
				default:
					throw new Exception(String.Format("Wrong Data Type '{0}' for column '{1}'", col.Type, col.Name));
			}
			return true;
		}

		/// <summary>
		/// Flushes before closing so buffered bytes reach the file, and does nothing if the file
		/// was never opened.
		/// </summary>
		public void Dispose()
		{
			if (this.writer != null)
			{
				this.writer.Flush();
				this.writer.Close();
				this.writer.Dispose();
			}
			if (this.sm != null)
				this.sm.Dispose();
		}
	}
}
