using System.IO;

using JALMEFEN.DbServices;

namespace JALMEFEN.BulkInsert.Installer
{
	public class DatabaseScriptRequest
	{
		public string Description;

		public string FileName;

		/// <summary>Object contain stream for sql script or direct sql text</summary>
		public ExecutionMethod ExecMethod;

		/// <summary>Sets the script file weight relative to entire installation.
		/// We use this value to calculate a correct installation percent to log.
		/// Sql script installations weight (from price).
		/// If the weight of all scripts does not add up to 100%, the rest will be given to Data.dll and Web.config installation</summary>
		public float Weight = 1;

		/// <summary>Customization script file. Validation (hash sum) skip and additional logging</summary>
		public bool IsCustomScript;

		/// <summary>
		/// The caller owns and must dispose the stream; FileShare.Read lets other readers open the
		/// file at the same time.
		/// </summary>
		public Stream GetStream() => new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);

		public override string ToString() => $"[{System.Math.Round(Weight * 100, 2)}%] {ExecMethod} : {FileName}";
	}
}
