/*
 * Groups, for one file format, the delegates that open a reader or writer from a path or from a
 * stream, together with the format's file extension. The constructor puts a dot before the
 * extension, so ext "csv" gives ".csv", the search pattern "*.csv", and "orders.csv" from
 * AppendExtension("orders").
 */
using System;
using System.IO;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Points.FileSystem
{
	public struct FileFormatHandler
	{
		public readonly Func<string, FileSystemOptions, FileReader> fnCreateReader;
		public readonly Func<string, FileSystemOptions, bool, bool, FileWriter> fnCreateWriter;
		public readonly Func<Stream, bool, FileReader> fnReaderFromStream;
		public readonly Func<Stream, bool, FileWriter> fnWriterForStream;
		public readonly string defaultExtension;

		public string allFilesWithExtension { get { return "*" + defaultExtension; } }

		public FileFormatHandler(Func<string, FileSystemOptions, FileReader> fnCreateReader, Func<string, FileSystemOptions, bool, bool, FileWriter> fnCreateWriter,
								 Func<Stream, bool, FileReader> fnReaderFromStream, Func<Stream, bool, FileWriter> fnWriterForStream, string ext)
		{
			this.fnCreateReader = fnCreateReader;
			this.fnCreateWriter = fnCreateWriter;
			this.fnReaderFromStream = fnReaderFromStream;
			this.fnWriterForStream = fnWriterForStream;
			this.defaultExtension = "." + ext;
		}

		/// <summary>
		/// Returns false without touching the disk when no writer factory was given. Otherwise it
		/// returns true once the first matching file is found, searching subfolders by default.
		/// </summary>
		public bool IsFoundInFolder(string folderPath, SearchOption searchOption = SearchOption.AllDirectories)
		{
			return fnCreateWriter != null && Directory.EnumerateFiles(folderPath, allFilesWithExtension, searchOption).Any();
		}

		internal string AppendExtension(string tableName)
		{
			return tableName + defaultExtension;
		}
	}
}
