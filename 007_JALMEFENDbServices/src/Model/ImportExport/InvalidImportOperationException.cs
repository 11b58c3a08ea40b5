using System;

namespace JALMEFEN.DbServices.Model.ImportExport
{
	/// <summary>
	/// An import step failed on a table.
	/// </summary>
	[Serializable()]
	public class InvalidImportOperationException : InvalidOperationException
	{
		public string TableName { get; }

		public InvalidImportOperationException(InvalidOperationException inner, string tableName)
			: base($"Import of the {tableName} table failed: {inner.Message}", inner)
		{
			TableName = tableName;
		}
	}
}
