using System;

namespace JALMEFEN.DbServices.Points.FileSystem
{
	[Flags]
	public enum FileSystemOptions
	{
		None = 0,
		/// <summary>
		/// Writes the CompanyID column, which the XML writer otherwise leaves out.
		/// </summary>
		ForceWriteCompanyIdColumn = 1,
	}
}
