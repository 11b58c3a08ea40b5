/*
 * Presents one file, followed by any appendix files, as a table whose rows are read lazily and
 * written through readers and writers from the injected delegates. The header is resolved in this
 * order: a header already read, then ImposedHeader, and then, only for read-only adapters, one
 * attempt to read the file's own header. Reading the primary file replaces the stored header with
 * the file's header, or with the imposed one if the file has none. Appendix files are then read
 * under that same header.
 */
using System.Collections.Generic;
using System.IO;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Model.Entities;
using System;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.DbServices.Points.FileSystem
{
	public class FileTableAdapter : ITableAdapter
	{
		public bool AppendMode { get; set; }

		private readonly Func<string, FileReader> getFileReader;
		private readonly Func<string, bool, FileWriter> getFileWriter;
		private readonly string fileName;
		private readonly string tableName;

		private TableHeader _header;
		public TableHeader ImposedHeader;
		/// <summary>
		/// Starts as the constructor's readOnly flag. tryReadHeader clears it, so the header probe
		/// opens the file at most once.
		/// </summary>
		private bool couldThereBeHeaderInFile;

		public string TableName
		{
			get { return tableName; }
		}
		public TableHeader Header
		{
			get
			{
				return _header ?? ImposedHeader ?? (couldThereBeHeaderInFile ? tryReadHeader() : null);
			}
			protected set
			{
				_header = value;
			}
		}

		/// <summary>
		/// Only the first call has an effect, and only if no header was imposed beforehand. Later
		/// calls leave the existing column list unchanged.
		/// </summary>
		public void SetIncomingDataColumns(List<TableColumn> columns)
		{
			if (ImposedHeader == null)
			{
				ImposedHeader = new TableHeader(TableName ?? "TableFromColumns", false);
				ImposedHeader.Columns.AddRange(columns);
			}
		}

		/// <summary>
		/// These files are read after the primary file, in list order, and never change Header.
		/// </summary>
		public readonly List<string> AppendixFiles = new List<string>();

		public FileTableAdapter(Func<string, FileReader> getFileReader, Func<string, bool, FileWriter> getFileWriter, string fileName, bool readOnly)
		{
			this.getFileReader = getFileReader;
			this.getFileWriter = getFileWriter;
			this.fileName = fileName;
			// For example, "data/orders.csv" gives the table name "orders".
			tableName = Path.GetFileNameWithoutExtension(fileName);
			couldThereBeHeaderInFile = readOnly;
		}


		public override string ToString()
		{
			return "File table in " + fileName;
		}

		public bool UseNativeImport
		{
			get { return true; }
			set { }
		}


		/// <summary>
		/// Yields every row of every file. The restriction, required and projection arguments are
		/// not consulted.
		/// </summary>
		public IEnumerable<object[]> ReadRows(YaqlCondition restriction, Dictionary<string, object> required = null,
									IEnumerable<YaqlScalar> projection = null)
		{
			foreach (var row in readAllRowsFromFile(fileName, true))
			{
				yield return row;
			}

			foreach (var filename in AppendixFiles)
			{
				foreach (var row in readAllRowsFromFile(filename, false))
				{
					yield return row;
				}
			}
		}

		/// <summary>
		/// A missing file comes back as NotExistingFile and yields nothing. The column-name index
		/// is built on the first row, with case-insensitive keys that map each name to its
		/// position: Id and Name give id→0 and name→1. Two column names that differ only in case
		/// make Add throw. The reader is disposed when enumeration ends or is abandoned.
		/// </summary>
		private IEnumerable<object[]> readAllRowsFromFile(string fileName, bool isPrimaryFile)
		{
			using (var fr = getFileReader(fileName))
			{
				if (fr is NotExistingFile)
				{
					yield break;
				}
				if (isPrimaryFile)
				{
					Header = fr.hasHeader() ? fr.GetHeader() : ImposedHeader;
				}
				Dictionary<string, int> indexByName = null;
				while (fr.hasMoreData())
				{
					if (indexByName == null)
					{
						indexByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
						for (int i = 0; i < Header.Columns.Count; )
						{
							indexByName.Add(Header.Columns[i].Name, i++);
						}
					}
					yield return fr.readRow(Header.Columns, indexByName);
				}
			}
		}

		private TableHeader tryReadHeader()
		{
			using (var fr = getFileReader(fileName))
			{
				if (fr.hasHeader())
				{
					_header = fr.GetHeader();
				}
				// if there is no header in the file, we continue checking during the import
				couldThereBeHeaderInFile = false;
			}
			return _header;
		}

		/// <summary>
		/// The writer is opened even when rows is empty, and the method then returns 0. If neither
		/// a read header nor ImposedHeader exists at the start, the writer's header falls back to
		/// ImposedHeader on the first row. The exclusivelly and transferObserver arguments are not
		/// used.
		/// </summary>
		public int WriteRows(IEnumerable<object[]> rows, bool exclusivelly, Action<int> transferObserver = null)
		{
			var effectiveHeader = _header ?? ImposedHeader;
			int rowCount = 0;
			using (var fw = getFileWriter(fileName, AppendMode))
			{
				fw.Header = effectiveHeader;
				bool firstRow = true;
				foreach (var row in rows)
				{
					if (fw.Header == null)
					{
						effectiveHeader = effectiveHeader ?? (fw.Header = ImposedHeader);
					}
					if (firstRow)
					{
						fw.Header = effectiveHeader;
						firstRow = false;
					}

					fw.writeSingleRow(row, effectiveHeader.Columns);
					rowCount++;
				}
				return rowCount;
			}
		}
	}
}
