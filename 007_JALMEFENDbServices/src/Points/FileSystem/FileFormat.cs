using System;

namespace JALMEFEN.DbServices.Points.FileSystem
{
	/// <summary>
	/// Table file formats of a file-system point.
	/// </summary>
	[Flags]
	public enum FileFormat
	{
		Adb = 1,
		Xml = 2,
		Csv4Mysql = 4,
	}
}
