/*
 * Turns a block of script lines into a ScriptBatch: leading "--" lines become attributes, or raw
 * comments when they do not parse, and the rest becomes the SQL text. The batch answers questions
 * through those attributes: which execution method applies to a database point, whether the batch
 * should run there, its display name and its timeout multiplier. Its hash is a SHA-256 of the SQL
 * plus any ExecuteMethod attribute text and a fixed salt, cached on first read.
 * EnsureMinVersionAttribute stamps that hash into an AddedInVersion attribute, and BackToSql
 * writes the attributes and SQL back as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting.Attributes;

namespace JALMEFEN.DbServices.Scripting
{
	public class BatchExecutionMethod
	{
		public BatchExecutionPipeline Pipeline;
		public System.Reflection.MethodInfo Method;
		public bool IgnoreUpscripts;

		public readonly static BatchExecutionMethod MsSqlNative = new BatchExecutionMethod { Pipeline = BatchExecutionPipeline.Native };

		public readonly static BatchExecutionMethod InvariantVm = new BatchExecutionMethod { Pipeline = BatchExecutionPipeline.VmSQL };
	}

	public struct PositionInFile 
	{
		public string fileName;
		public int lineNumber;

		/// <summary>
		/// ScriptExecutionException compares fileName with NO_FILE_MARKER to tell whether a file is
		/// known.
		/// </summary>
		public static PositionInFile Empty = new PositionInFile{lineNumber=1, fileName=NO_FILE_MARKER};
		public const string NO_FILE_MARKER = "(no file)";

		public override string ToString()
		{
			return $"{fileName}:{lineNumber}";
		}

		public PositionInFile AddLines(int iStatement)
		{
			return new PositionInFile { fileName = fileName, lineNumber = lineNumber + iStatement };
		}

		public PositionInFile(string file, int line)
		{
			this.fileName = file;
			this.lineNumber = line;
		}
	}


	public class ScriptBatch
	{
		#region Hash-related

		private static readonly String Salt = "Any SQL Server can play up to three distinct roles in a data replication environment";

		private static readonly Lazy<SHA256> hasher = new Lazy<SHA256>(() => SHA256.Create());

		private String hash = null;

		public ScriptBatch(string query, int iLine) : this(query.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries), null, iLine)
		{
			
		}
		#endregion

		/** Source information **/
		public PositionInFile Source;

		private readonly List<BatchAttributeBase> Attributes = new List<BatchAttributeBase>();

		/// <summary>
		/// Example: ["", "--[Skip]", "SELECT 1", "--x"] parses the second line as a header line and
		/// gives SqlScript "SELECT 1", a newline, then "--x". Comment lines count as header lines
		/// only until the first SQL line.
		/// </summary>
		public ScriptBatch(IEnumerable<string> queryLines, string fileName, int startLine)
		{
			this.Source = new PositionInFile{lineNumber=startLine, fileName=fileName};

			StringBuilder sbSqlScript = new StringBuilder();
			StringBuilder sbRawAttributesComments = new StringBuilder();
			int commentLineCount = 0, sqlLineCount = 0;
			bool isHeader = true;
			int lineIndex = -1;

			foreach (var line in queryLines)
			{
				lineIndex++;
				// Blank lines are dropped until SQL text starts, and from then on they are kept in
				// the SQL.
				if (!String.IsNullOrWhiteSpace(line) || sqlLineCount != 0)
				{
					if (line.StartsWith("--") && isHeader)
					{
						if (commentLineCount++ > 0)
							sbRawAttributesComments.Append(Environment.NewLine);
						sbRawAttributesComments.Append(line);

						// The position counts every input line from startLine, including skipped
						// blank ones.
						var linePosition = new PositionInFile(fileName, startLine + lineIndex);
						try
						{
							var attr = BatchAttributes.parse(line, linePosition);
							if (attr != null)
							{
								Attributes.Add(attr);
							}
							else
							{
								// A header line for which the parser returns null is kept as a
								// RawComment without its leading "--".
								Attributes.Add(new RawComment { Text = line.Substring(2) });	
							}
						}
						catch
						{
							Console.WriteLine("Failed to parse line " + linePosition + " that is: " + line);
							throw;
						}
					}
					else
					{
						if (sqlLineCount++ > 0)
							sbSqlScript.Append(Environment.NewLine);
						sbSqlScript.Append(line);
						// The first SQL line always has text, so it closes the header, and later
						// "--" lines stay in the SQL.
						isHeader &= String.IsNullOrWhiteSpace(line);
					}
				}
			}
			SqlScript = sbSqlScript.ToString().Trim();
			RawAttributesComments = sbRawAttributesComments.ToString();
		}

		public string SqlScript { get; private set; }

		/// <summary>
		/// Only SqlScript and ExecuteMethod attribute strings feed the hash, so editing comments,
		/// display names or min-version tags leaves it unchanged.
		/// </summary>
		private byte[] calcHash() =>
			hasher.Value.ComputeHash(System.Text.Encoding.UTF8.GetBytes(CleanAttributesConstScript + Salt));

		public string Hash
		{
			get
			{
				if (this.hash != null)
					return this.hash;

				var sb = new StringBuilder();
				foreach (var b in this.calcHash())
					sb.AppendFormat("{0:x2}", b);

				// Lowercase hex of the 32-byte digest, 64 characters, stored so later reads skip
				// hashing.
				return this.hash = sb.ToString();
			}
		}

		public string RawAttributesComments { get; private set; }

		private Display Display => Attributes.OfType<Display>().FirstOrDefault();

		public bool shouldFlushMetadata() => Attributes.OfType<RefreshMetadata>().Any();
		public bool shouldTerminateNow() => Attributes.OfType<TerminateApp>().Any();
		public IEnumerable<string> OldHashes => Attributes.OfType<OldHash>().Select(a => a.Hash);

		public int getTimeoutMultiplier()
		{
			var timeoutMultiplier = Attributes.OfType<TimeoutMultiplier>().FirstOrDefault();

			// A multiplier of zero or less is raised to 1.
			return timeoutMultiplier != null ? Math.Max(timeoutMultiplier.Multiplier, 1) : 1;
		}

		public string DisplayName
		{
			get
			{
				var attr = Display;
				return attr == null ? null : attr.Name;
			}
		}

		public BatchExecutionMethod findExecutionMethodFor(PointDbmsBase point)
		{
			// The first execution attribute whose platform prefix matches wins, and the result is
			// null when none matches.
			var a = Attributes.OfType<ExecuteBase>().FirstOrDefault(e => e.appliesToPlatform(point.Platform));
			return a != null ? a.getExecutionMethod() : null;
		}

		/// <summary>
		/// Returns true when an AddedInVersion already holds the current hash, compared ignoring
		/// case. Otherwise it replaces every AddedInVersion with one carrying that hash and returns
		/// false.
		/// </summary>
		public bool EnsureMinVersionAttribute()
		{
			var h = Hash;
			var existing = Attributes.OfType<AddedInVersion>().FirstOrDefault(a => a.hash.Equals(h, StringComparison.OrdinalIgnoreCase));
			if (existing != null)
				return true;

			SetMinVersionTag();

			return false;
		}

		public void SetMinVersionTag()
		{
			//remove any other min version tags, if any
			foreach (var addedInVersion in Attributes.OfType<AddedInVersion>().ToList())
				Attributes.Remove(addedInVersion);

			this.Attributes.Add(new AddedInVersion { hash = Hash });
		}

		public FinallyDrop FinalDrop => this.Attributes.OfType<FinallyDrop>().FirstOrDefault();

		public bool shouldExecuteOn(PointDbmsBase point)
		{
			// Every IChecksPointCondition must hold. The Any conditions are then grouped by
			// concrete type, and each group needs at least one that holds. Example: two conditions
			// of one type with one met, plus one condition of another type that fails, gives
			// false.
			var allPreConditionsAreMet = Attributes
				.OfType<IChecksPointCondition>().All(ifEx => { return ifEx.meetsCondition(point); });

			if (!allPreConditionsAreMet)
				return false;

			/* NOTE: this is a very primitive implementation of ORs within a group of conditions */
			/* 1. it does not support ORs in "If" conditions unless they are of the same Type */
			List<String> groupsDesiredForCondition = null;
			HashSet<String> groupsWhereConditionIsMet = null;
			foreach (var precondAny in Attributes
				.OfType<IChecksPointConditionAny>())
			{
				if (groupsWhereConditionIsMet == null)
					groupsWhereConditionIsMet = new HashSet<string>();

				if (groupsDesiredForCondition == null)
					groupsDesiredForCondition = new List<string>();

				var groupName = precondAny.GetType().Name;
				groupsDesiredForCondition.Add(groupName);

				if (precondAny.meetsCondition(point))
					groupsWhereConditionIsMet.Add(groupName);
			}

			if (groupsDesiredForCondition != null)
			{
				// for each desired group that has at least one condition met
				return groupsDesiredForCondition.All(groupsWhereConditionIsMet.Contains);
			}

			return true;
		}

		public string BackToSql()
		{
			var sb = new StringBuilder();
			foreach (var attribute in this.Attributes)
			{
				sb.AppendLine(attribute.ToAttributeString());
			}
			sb.AppendLine(this.SqlScript);
			return sb.ToString();
		}

		private string CleanAttributesConstScript =>
			SqlScript + String.Join(Environment.NewLine, Attributes.OfType<ExecuteMethod>().Select(a => a.ToAttributeString()));
	}
}
