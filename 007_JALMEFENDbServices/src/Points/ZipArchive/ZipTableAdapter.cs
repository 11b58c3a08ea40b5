/*
 * Stores one table as a file entry inside a zip archive, in one of the formats registered in
 * PointFileSystem.formats. Reading tries each registered format and copies each matching entry
 * into a memory stream, or into a file under tempPath. It then parses the rows lazily, taking the
 * header from the file or, if the file has none, from ImposedHeader. Writing uses the single
 * configured write format and takes its header from a previous read or from
 * SetIncomingDataColumns, so one of these has to happen first.
 */
namespace JALMEFEN.DbServices.Points.ZipArchive
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using JALMEFEN.DbServices.Model.Entities;
    using JALMEFEN.DbServices.Points.DbmsBase;
    using JALMEFEN.DbServices.Points.FileSystem;
    using JALMEFEN.Archiver;
    using JALMEFEN.DbServices.QueryObjectModel;

    public class ZipTableAdapter : ITableAdapter
    {
        /// <summary>
        /// Name of the file
        /// </summary>
        private readonly string tableName;

        public string TableName => this.tableName;

        private TableHeader header;

        /// <summary>
        /// Until a read or a write assigns header, the imposed header from SetIncomingDataColumns
        /// is reported.
        /// </summary>
        public TableHeader Header => this.header ?? this.ImposedHeader;

        /// <summary>
        /// File system directory
        /// </summary>
        private readonly string tempPath;

        /// <summary>
        /// Whether files are kept in the file system directory
        /// </summary>
        private bool saveFiles;

        /// <summary>
        /// Locked zip archive
        /// </summary>
        private readonly ZipArchiveWrapper zipArchive;

        /// <summary>
        /// Supported file formats
        /// </summary>
        private FileFormat readFormats;

        /// <summary>
        /// File format to be used
        /// </summary>
        private FileFormat writeFormat;

        public TableHeader ImposedHeader = null;

        public bool AppendMode
        { get => false; set { } } // ignored

        public ZipTableAdapter(string tableName, ZipArchiveWrapper zipArchive, FileFormat readFs, FileFormat writeFs, string path = null)
        {
            this.tableName = tableName;

            this.zipArchive = zipArchive;
            this.writeFormat = writeFs;
            this.readFormats = readFs;

            this.tempPath = path;
            // Copies go to disk only when the path names an existing directory. A null or missing
            // path keeps everything in memory.
            this.saveFiles = Directory.Exists(this.tempPath);
        }

        public override string ToString()
        {
            // Lists every format flag set in readFormats as "*.<format>", comma-separated, after
            // the table name.
            return $"File table {this.tableName} ({string.Join(", ", Enum.GetValues(typeof(FileFormat)).Cast<FileFormat>().Where(f => this.readFormats.HasFlag(f)).Select(f => "*." + f.ToString()))})";
        }

        public bool UseNativeImport
        { // currently file sources only accept POCO imports. In the future this should be improved
            get => true;
            set { } //ignored
        }

        public IEnumerable<object[]> ReadRows(YaqlCondition restriction, Dictionary<string, object> required = null, IEnumerable<YaqlScalar> projection = null)
        {
            Dictionary<FileFormat, FileFormatHandler> formats = PointFileSystem.formats;
            // Each registered format whose extension matches an entry contributes rows, so a table
            // stored in two formats yields the rows of both files one after the other.
            foreach (KeyValuePair<FileFormat, FileFormatHandler> f in formats)
            {
                string filename = f.Value.AppendExtension(this.tableName);
                if (this.zipArchive.FileExists(filename))
                {
                    foreach (object[] result in this.readAllRowsFromFile(filename, true, f.Value))
                    {
                        yield return result;
                    }
                }
            }
        }

        private IEnumerable<object[]> readAllRowsFromFile(string fileName, bool isPrimaryFile, FileFormatHandler format)
        {
            int iRow = 0;
            Stream tempFileStream;
            if (this.saveFiles)
                tempFileStream = new FileStream(Path.Combine(this.tempPath, fileName), FileMode.Create, FileAccess.ReadWrite);
            else
                tempFileStream = new MemoryStream();
            using (tempFileStream)
            {
                // The archive entry is copied whole before parsing, so the reader works on a local
                // stream rather than on the archive.
                this.zipArchive.GetStream(fileName).CopyTo(tempFileStream);
                using FileReader fr = format.fnReaderFromStream(tempFileStream, true);
                if (isPrimaryFile)
                {
                    // Every file read as primary replaces the header, so when several formats
                    // match, the last file read decides the header.
                    this.header = fr.hasHeader()
                        ? fr.GetHeader()
                        : this.ImposedHeader;
                }
                Dictionary<string, int> indexByName = null;

                if (this.header != null)
                {
                    indexByName = [];
                    // Maps each column name to its position for readRow. Add throws
                    // ArgumentException if two columns share a name.
                    for (int iCol = this.header.Columns.Count - 1; iCol >= 0; --iCol)
                    {
                        indexByName.Add(this.header.Columns[iCol].Name, iCol);
                    }
                }
                // Rows are yielded one at a time, so the stream and reader stay open until the
                // caller finishes or disposes the enumeration.
                while (fr.hasMoreData())
                {
                    yield return fr.readRow(this.header.Columns, indexByName);
                    iRow++;
                }
            }
        }

        public int WriteRows(IEnumerable<object[]> rows, bool exclusivelly, Action<int> transferObserver = null)
        {
            int nRow = 0;

            // The write format must be registered in PointFileSystem.formats, or the indexer
            // throws KeyNotFoundException.
            FileFormatHandler format = PointFileSystem.formats[this.writeFormat];

            Stream file;
            // In disk mode the rows go to tempPath/<table>.<ext>; otherwise they go to the stream
            // the archive gives for that entry name.
            if (this.saveFiles)
                file = new FileStream(Path.Combine(this.tempPath, format.AppendExtension(this.tableName)), FileMode.Create, FileAccess.Write);
            else
                file = this.zipArchive.GetStream(format.AppendExtension(this.tableName));
            // The output is buffered in blocks of 1048576 bytes (1 MiB).
            using (FileWriter w = format.fnWriterForStream(new BufferedStream(file, 1048576), true))
            {
                bool bFirstRow = true;
                foreach (object[] row in rows)
                {
                    // The header is filled from ImposedHeader only once a row arrives. With no
                    // rows, nothing is assigned, no header is written, and 0 is returned.
                    if (this.header == null)
                    {
                        this.header = this.ImposedHeader;
                    }

                    // The header is handed to the writer only once, before the first row is
                    // written.
                    if (bFirstRow) w.Header = this.Header;

                    w.writeSingleRow(row, this.header.Columns);

                    bFirstRow = false;

                    nRow++;
                }

                return nRow;
            }
        }

        public void SetIncomingDataColumns(List<TableColumn> columns)
        {
            // Only the first call takes effect; later column lists are ignored while an imposed
            // header exists.
            if (this.ImposedHeader == null)
            {
                this.ImposedHeader = new TableHeader(this.TableName ?? "TableFromColumns");
                this.ImposedHeader.Columns.AddRange(columns);
            }
        }
        /// <summary>
        /// Only writes a trace line; no file timestamp is changed.
        /// </summary>
        public void SetLastModifiedDatetime(DateTime dateTime) => Trace.WriteLine($@"{this.tableName} last modified on {dateTime}");
    }
}
