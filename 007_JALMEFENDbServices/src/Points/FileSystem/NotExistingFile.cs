/*
 * Null-object reader for a file that does not exist. It has no header and no rows, and Dispose
 * does nothing. FileTableAdapter tests for this type to skip missing files.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;

namespace JALMEFEN.DbServices.Points.FileSystem
{
	///<summary>Stub file to return as table body</summary>
	public class NotExistingFile : FileReader
	{
		/// <summary>
		/// The private constructor keeps Instance as the only object of this type.
		/// </summary>
		private NotExistingFile()
		{ }

		public static readonly NotExistingFile Instance = new NotExistingFile();

		public void Dispose() { }
		public object[] readRow(List<TableColumn> cols, Dictionary<string, int> indexByName)
		{
			return new object[0];
		}

		public bool hasMoreData()
		{
			return false;
		}

		public bool hasHeader()
		{
			return false;
		}
		public TableHeader GetHeader()
		{
			return null;
		}
	}
}
