/*
 * Treats a folder as a database: each table is a file in one of the registered formats, and the
 * table schema lives in a separate XML file. The constructor picks a FileFormatHandler, whose
 * factory methods GetTable hands to a FileTableAdapter; they build a file path from the table name
 * when that name lacks the format's extension. The schema is read lazily into one shared
 * DataSchema instance the first time it is needed, and SaveSchema writes it back. EnumerateFiles
 * scans the folder for the format's files, skips the schema file and part files, and merges files
 * that share a name across subfolders into one adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using JALMEFEN.DbServices.Points;
using System.Collections;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.FileSystem.Xml;
using JALMEFEN.DbServices.Points.FileSystem.Adb;
using JALMEFEN.DbServices.Points.FileSystem.Csv4Mysql;

namespace JALMEFEN.DbServices.Points.FileSystem
{
	public class PointFileSystem : Point
	{
		/// <summary>
		/// A shared empty array, so callers need not allocate a new one for each empty value.
		/// </summary>
		public static readonly byte[] EmptyByteArray = new byte[0];
		/// <summary>
		/// Passed inverted as the lazy flag to the writer factory: when true, a writer creates its
		/// file at once, before any row is written.
		/// </summary>
		public bool CreateFilesForEmptyTables = false; // by default - don't write empty files

		private bool hasLoadedMetadata;

		public readonly string folderPath;
		public FileSystemOptions options;
		readonly FileFormatHandler currentFormat;

		// if SchemaFile is set, it won't use the default <folderPath>/schema.xml
		public string SchemaFile = "schema.xml";
		/// <summary>
		/// ReadSchemaFromXml refills this instance in place, so the object returned by Schema stays
		/// the same after loading.
		/// </summary>
		private readonly DataSchema _metadata = new DataSchema(); // read only once

		public IDataSchema Schema { get { return _metadata; } }

		/// <summary>
		/// Maps each FileFormat to its reader and writer factories and its extension. Csv4Mysql
		/// registers only a writer factory.
		/// </summary>
		public static readonly Dictionary<FileFormat, FileFormatHandler> formats = new Dictionary<FileFormat, FileFormatHandler>
		{
			{
				FileFormat.Adb,
				new FileFormatHandler(AdbReader.Create, AdbWriter.Create,
					(stream, ownStream) => new AdbReader(stream, ownStream),
					(stream, ownStream) => new AdbWriter(stream, ownStream),
					"adb")
			},
			{
				FileFormat.Xml,
				new FileFormatHandler(PxXmlReader.Create, PxXmlWriter.Create,
					(stream, ownStream) => new PxXmlReader(stream, ownStream),
					(stream, ownStream) => new PxXmlWriter(stream, ownStream),
					"xml")
			},
			{
				FileFormat.Csv4Mysql,
				new FileFormatHandler(null, Csv4MysqlWriter.Create, null, null, "csv")
			},
		};

		public PointFileSystem(string folderPath, FileFormat format = FileFormat.Adb)
		{
			this.folderPath = folderPath;
			// The folder is created only when no file or directory of that name exists, so
			// folderPath may also name an existing file.
			if (folderPath != null && !Directory.Exists(folderPath) && !File.Exists(folderPath))
				Directory.CreateDirectory(folderPath);

			var defaultFormat = formats[FileFormat.Adb];
			// An unknown format falls back to the Adb handler.
			currentFormat = formats.TryGetValue(format, out currentFormat) ? currentFormat : defaultFormat;
		}

		/// <summary>
		/// A blank SchemaFile makes folderPath itself the schema file's path.
		/// </summary>
		private string getFileNameForSchema()
		{
			if (!string.IsNullOrWhiteSpace(SchemaFile))
				return Path.Combine(folderPath, SchemaFile);
			return folderPath;
		}

		private bool hasFormatExtension(string fileName)
		{
			// Compares extensions without their leading dots and ignoring case, so "Orders.ADB"
			// matches the extension "adb".
			return string.Equals(Path.GetExtension(fileName).TrimStart('.'), currentFormat.defaultExtension.TrimStart('.'), StringComparison.OrdinalIgnoreCase);
		}

		private FileReader getFileReader(string fileName)
		{
			// A name that already has the format extension is used as given and is not combined with the
			// folder; any other table name becomes "<folder>/<name>.<ext>".
			var fileNameWithExt = hasFormatExtension(fileName)
				? fileName
				: Path.Combine(folderPath, fileName) + currentFormat.defaultExtension;
			return currentFormat.fnCreateReader(fileNameWithExt, this.options);
		}

		private FileWriter getFileWriter(string fileName, bool append)
		{
			var fileNameWithExt = hasFormatExtension(fileName) ? fileName : Path.Combine(folderPath, fileName) + currentFormat.defaultExtension;
			// The third argument is the lazy-creation flag, so files for empty tables are created
			// only when CreateFilesForEmptyTables is set.
			return currentFormat.fnCreateWriter(fileNameWithExt, options, this.CreateFilesForEmptyTables == false, append);
		}

		public virtual ITableAdapter GetTable(string tableName, FileMode mode = FileMode.Open)
		{
			// The adapter gets the factory methods, not open files, so readers and writers are
			// made only when it needs them; only FileMode.Open marks the table as opened for
			// reading.
			return new FileTableAdapter(getFileReader, getFileWriter, tableName, mode == FileMode.Open);
		}

		/// <summary>
		/// Tables left out of the exported schema file, matched by name ignoring case.
		/// </summary>
		private static readonly HashSet<string> TablesToExcludeFromSchemaExport = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"DistributedCache",
		};

		protected virtual void ensureSchemaLoaded()
		{
			if (hasLoadedMetadata)
				return;

			// The flag is set before reading, so a read that throws is not tried again on the next
			// call.
			hasLoadedMetadata = true;
			ReadSchemaFromXml(getFileNameForSchema(), _metadata);
		}

		/// <summary>It will write the schema at the location specified by <see cref="SchemaFile"/>, or
		/// "/schema.xml" inside the folder ("folderPath") if SchemaFile is not set yet</summary>
		public void SaveSchema()
		{
			SaveSchemaToXml(getFileNameForSchema(), _metadata);
		}

		/// <summary>
		/// Clears the instance before filling it. A missing file gives an empty schema with
		/// Versions left null. Versions is replaced on each table read, so it ends up holding one
		/// version.
		/// </summary>
		public static DataSchema ReadSchemaFromXml(string xmlFile, DataSchema instanceToUpdate = null)
		{
			var schema = instanceToUpdate ?? new DataSchema();
			schema.Versions = null;
			schema.Clear();
			var sr = new SchemaXmlReader();
			try
			{
				foreach (var tbl in sr.ReadSchemaXml(xmlFile, out var ver))
				{
					schema.Versions = new List<DataVersion> { ver };
					schema.AddOrUpdate(tbl);
				}
			}
			catch (FileNotFoundException)
			{
			}
			return schema;
		}

		public static void SaveSchemaToXml(string fileName, IDataSchema allTables)
		{
			// The file is rebuilt from scratch; tables are written in name order ignoring case,
			// and views and excluded tables are skipped.
			if (File.Exists(fileName))
				File.Delete(fileName);
			using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
			using (XmlTextWriter xmlWriter = new XmlTextWriter(fs, Encoding.UTF8) { Formatting = Formatting.Indented })
			{
				// Only the priority version of the schema's versions goes into the XML header.
				var version = allTables.Versions.GetPriorityVersion();
				SchemaXmlWriter.WriteXmlHeader(xmlWriter, version);

				foreach (var table in allTables.OrderBy(t=>t, new TableHeader.NameCompararerCi()))
				{
					if (table.IsView || TablesToExcludeFromSchemaExport.Contains(table.Name))
						continue;
					XElement el = SchemaXmlWriter.TableHeaderToXml(table);
					el.WriteTo(xmlWriter);
				}

				xmlWriter.WriteEndDocument();
				xmlWriter.Flush();
			}
		}

		public IEnumerable<JALMEFEN.DbServices.Model.DataVersion> getDataVersions(bool checkDbExists = false)
		{
			// Loads the schema on first use; later calls return the cached versions.
			ensureSchemaLoaded();
			return Schema.Versions;
		}

		#region Public Methods

		public static Point fromPointOptions(PointOptions arg)
		{
			// The options' Host is used as the folder path, with the default Adb format.
			return new PointFileSystem(arg.Host);
		}

		/// <summary>
		/// Returns one adapter per table name, with names matched ignoring case; an empty result if
		/// the folder does not exist.
		/// </summary>
		public virtual IEnumerable<FileTableAdapter> EnumerateFiles(bool searchSubFolders = true)
		{
			var ret = new Dictionary<string, FileTableAdapter>(StringComparer.OrdinalIgnoreCase);

			if (!Directory.Exists(folderPath))
				return ret.Values;

			// The trailing separator makes the URI logic in MakeRelativePath treat the folder as a
			// directory and not as a file name.
			string makeRelativeToPath = (folderPath.EndsWith(Path.DirectorySeparatorChar.ToString())
					? folderPath
					: folderPath + Path.DirectorySeparatorChar);

			var searchPattern = "*" + this.currentFormat.defaultExtension;
			var searchOption = searchSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
			foreach (string file in Directory.GetFiles(folderPath, searchPattern, searchOption))
			{
				// The schema file may share the data extension, as "schema.xml" does with the Xml
				// format, so it is excluded by its full path.
				if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(getFileNameForSchema()), StringComparison.OrdinalIgnoreCase))
					continue;
				string fnOnly = Path.GetFileNameWithoutExtension(file);
				string relNameInFolder = Path.Combine(
					MakeRelativePath(makeRelativeToPath, Path.GetDirectoryName(file)),
					fnOnly);
				// Part files are skipped here; the XML reader finds them itself when it opens the
				// main file.
				if (relNameInFolder.Contains(".part"))
				{
					continue;
				}

				FileTableAdapter aTable;
				// The non-short-circuit & always runs TryGetValue. With subfolders, a second file
				// of the same name, for example "b/x" after "a/x", is added as an appendix of the
				// first adapter; without subfolders, a repeated name replaces the earlier entry.
				if (ret.TryGetValue(fnOnly, out aTable) & searchSubFolders)
				{
					//already added
					aTable.AppendixFiles.Add(relNameInFolder);
				}
				else
					ret[fnOnly] = (FileTableAdapter)GetTable(relNameInFolder);
			}

			return ret.Values;
		}

		/// <summary>
		/// Example: from "C:\data\" to "C:\data\sub\x" gives "sub\x". Relative inputs are first
		/// resolved against the current directory.
		/// </summary>
		public static string MakeRelativePath(string fromPath, string toPath)
		{
			if (string.IsNullOrEmpty(fromPath)) throw new ArgumentNullException("fromPath");
			if (string.IsNullOrEmpty(toPath)) throw new ArgumentNullException("toPath");

			if (!Path.IsPathRooted(fromPath))
				fromPath = Path.Combine(Environment.CurrentDirectory, fromPath);
			if (!Path.IsPathRooted(toPath))
				toPath = Path.Combine(Environment.CurrentDirectory, toPath);

			Uri fromUri = new Uri(fromPath);
			Uri toUri = new Uri(toPath);

			// Paths with different URI schemes cannot be related, so the absolute target is
			// returned.
			if (fromUri.Scheme != toUri.Scheme) { return toPath; } // path can't be made relative.

			Uri relativeUri = fromUri.MakeRelativeUri(toUri);
			// Unescaping turns URI escapes such as %20 back into the original characters.
			String relativePath = Uri.UnescapeDataString(relativeUri.ToString());

			if (toUri.Scheme.ToUpperInvariant() == "FILE")
			{
				// Uri uses forward slashes; file paths are switched to the platform's separator.
				relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			}

			return relativePath;
		}
		#endregion
	}
}
