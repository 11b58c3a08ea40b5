/*
 * Exception wrapping a failure while running a script. It carries the query text, elapsed seconds,
 * database name and host, and optionally the command and file position. Serialization stores only
 * the query, seconds, name and host, so RelatedCommand and ScriptAt come back at their defaults
 * after a round trip. ExtendedMessage formats everything into a multi-line report.
 */
using JALMEFEN.DbServices.Commands;
using System;
using System.Text;

namespace JALMEFEN.DbServices.Scripting
{
	[Serializable]
	public class ScriptExecutionException : Exception
	{

		[NonSerialized]
		private CommandBase _relatedCommand = null;
		[NonSerialized]
		public PositionInFile ScriptAt;

		public double SecondsElapsed;
		public string DbName;
		public string DbHost;

		public ScriptExecutionException(Exception ex, ScriptBatch batch) : base(ex.Message, ex)
		{
			this.RelatedQuery = batch.SqlScript;
			this.ScriptAt = batch.Source;
		}

		/// <summary>
		/// Creates new instance of the <see cref="ScriptExecutionException"/>
		/// </summary>
		/// <param name="ex">Inner exception</param>
		/// <param name="query">Script in question</param>
		public ScriptExecutionException(Exception ex, string query) : base(ex.Message, ex)
		{
			this.RelatedQuery = query;
		}

		/// <summary>
		/// Reads the same four keys GetObjectData writes, so renaming a key on one side breaks
		/// deserialization.
		/// </summary>
		public ScriptExecutionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
			this.RelatedQuery = info.GetString("RelatedQuery");
			this.SecondsElapsed = info.GetDouble("SecondsElapsed");
			this.DbName = info.GetString("DbName");
			this.DbHost = info.GetString("DbHost");
		}

		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			info.AddValue("RelatedQuery", this.RelatedQuery);
			info.AddValue("SecondsElapsed", this.SecondsElapsed);
			info.AddValue("DbName", this.DbName);
			info.AddValue("DbHost", this.DbHost);
			base.GetObjectData(info, context);
		}

		public string RelatedQuery { get; set; }

		public CommandBase RelatedCommand
		{
			get { return _relatedCommand; }
			set { _relatedCommand = value; }
		}

		/// <summary>
		/// Layout: the message, the query on a tab-indented line, a blank line, the timing with an
		/// optional database, then the command and file lines.
		/// </summary>
		public string ExtendedMessage
		{
			get
			{
				var sb = new StringBuilder(this.Message);
				sb.AppendLine();
				sb.AppendLine("Query in question:").Append("\t");
				sb.AppendLine(this.RelatedQuery);
				sb.AppendLine();
				// Zero or negative seconds are reported as not measured.
				if (this.SecondsElapsed > 0)
					sb.Append("Time elapsed: " + this.SecondsElapsed);
				else 
					sb.Append("Time measurement not taken");
				// Host and name give " on host/name" and a name alone gives " on name". A host
				// without a name adds nothing.
				if (DbHost != null && DbName != null)
					sb.AppendFormat(" on {0}/{1}", DbHost, DbName);
				else if (DbHost == null && DbName != null)
					sb.AppendFormat(" on {0}", DbName);
				sb.AppendLine();
				if (RelatedCommand != null)
					sb.Append("Related command: ").AppendLine(RelatedCommand.ToString());
				else
					sb.AppendLine("No related command: ");

				// Positions built from PositionInFile.Empty are reported as having no file.
				if (ScriptAt.fileName != PositionInFile.NO_FILE_MARKER)
				{
					sb.AppendLine("File reference: " + ScriptAt);
				}
				else
					sb.AppendLine("No file referenced.");

				return sb.ToString();
			}
		}
	}

}
