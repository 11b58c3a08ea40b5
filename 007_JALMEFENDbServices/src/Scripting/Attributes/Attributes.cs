/*
 * Reads and writes the platform prefix and the parameters of batch attributes. ReadPlatforms
 * strips a run of colon-separated platform aliases, such as "mysql:pg:", from the front of an
 * attribute's text and folds them into one flag value, and ToString turns such a value back into a
 * prefix. BatchAttributeBase keeps that value in ForPlatform and decides from it whether the
 * attribute applies to a platform. It also has helpers for reading parameters, and it renders the
 * attribute as a "--[...]" line from its first alias and the pairs a subclass yields. Display is
 * one such attribute, and it takes a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
	public static class PlatformForAttributeReaderWriter
	{
		/// <summary>
		/// Aliases are matched ignoring case and entries are tried in this order. The first alias
		/// of each entry is the one ToString writes back.
		/// </summary>
		private static readonly Tuple<DbmsPlatform, string[]>[] KnownPlatforms =
		{
			Tuple.Create(DbmsPlatform.MicrosoftSqlAzure, new[] {"azure", "MsAzure", "Microsoft-Azure", "$Z"}),
			Tuple.Create(DbmsPlatform.MicrosoftSql, new[] {"mssql", "Ms", "Microsoft", "$"}),
			Tuple.Create(DbmsPlatform.MySql, new[] {"mysql", "my", "Y"}),
			Tuple.Create(DbmsPlatform.PostgreSql, new[] {"pgsql", "Pg", "Postgres"}),
			Tuple.Create(DbmsPlatform.Oracle, new[] {"oracle", "Ora"})
		};

		private static bool recognizeParameter<T>(string toParse,
			IEnumerable<Tuple<T, string[]>> valueToAliases, out T result)
		{
			foreach (var byPlatformOption in valueToAliases)
			{
				if (byPlatformOption.Item2.Any(s => s.Equals(toParse, StringComparison.OrdinalIgnoreCase)))
				{
					result = byPlatformOption.Item1;
					return true;
				}
			}

			result = default(T);
			return false;
		}

		/// <summary>
		/// Example: for "mysql:pg:Skip(a)" the text before the parenthesis is "mysql:pg:Skip" and
		/// its last colon is at index 8. So text becomes "Skip(a)" and the result is MySql |
		/// PostgreSql. With no colon, or with no alias recognised, null is returned.
		/// </summary>
		public static DbmsPlatform? ReadPlatforms(ref string text)
		{
			var indexOfParen = text.IndexOf('(');
			if (indexOfParen < 1)
				indexOfParen = text.Length;

			var modifiersOnly = text.Substring(0, indexOfParen);

			var indexOfLastColon = modifiersOnly.LastIndexOf(':');
			if (indexOfLastColon > 0)
			{
				text = text.Substring(indexOfLastColon + 1);
				modifiersOnly = modifiersOnly.Substring(0, indexOfLastColon);

				return parsePlatforms(modifiersOnly.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries));
			}

			return null;
		}

		private static DbmsPlatform? parsePlatforms(string[] platforms)
		{
			DbmsPlatform platform = 0;
			foreach (var p in platforms)
			{
				DbmsPlatform parsedPlatform;
				if (recognizeParameter(p.Trim(), KnownPlatforms, out parsedPlatform))
					platform |= parsedPlatform;
			}

			if ((int)platform != 0)
				return platform;
			return null;
		}

		/// <summary>
		/// Writes "alias: " for each platform whose flags are all set. printedAlready skips an
		/// entry whose bits an earlier entry already wrote, so an Azure value, which per the note
		/// on appliesToPlatform also carries MicrosoftSql, comes out as "azure: " alone. Null gives
		/// an empty string.
		/// </summary>
		public static string ToString(DbmsPlatform? forPlatform)
		{
			var sb = string.Empty;
			DbmsPlatform printedAlready = 0;
			for (int i = 0; forPlatform != null && i < KnownPlatforms.Length; i++)
			{
				var p = KnownPlatforms[i];
				if (forPlatform.Value.HasFlag(p.Item1) && !printedAlready.HasFlag(p.Item1))
				{
					sb += p.Item2[0] + ": ";
					printedAlready |= p.Item1;
				}
			}

			return sb;
		}
	}

	public abstract class BatchAttributeBase : IBatchAttribute
	{
		public DbmsPlatform? ForPlatform;
		/// <summary>
		/// A combined ForPlatform such as "mysql:pg:" applies to each platform it lists. "azure:" sets the
		/// MicrosoftSql flag too, yet applies only to Azure, while "mssql:" applies to Azure as well.
		/// </summary>
		public bool appliesToPlatform(DbmsPlatform platform)
		{
			if (!ForPlatform.HasValue)
				return true;
			var listed = ForPlatform.Value;
			if (listed.HasFlag(DbmsPlatform.SqlAzure) && !platform.HasFlag(DbmsPlatform.SqlAzure))
				listed &= ~DbmsPlatform.MicrosoftSqlAzure;
			return (listed & platform) != 0;
		}


		protected BatchAttributeBase()
		{
			ForPlatform = null;
		}

		public virtual void ReadParameters(List<KeyValuePair<string, string>> parameters)
		{
		}

		/// <summary>
		/// Takes the first entry that either has a null value, treated as a positional argument
		/// whose key text is the value, or whose key equals key ignoring case. For example,
		/// [("A.B.Run", null)] yields "A.B.Run". Convert.ChangeType throws when the text cannot
		/// become T.
		/// </summary>
		protected bool tryGetMainParameter<T>(List<KeyValuePair<string, string>> parameters, string key, out T value)
		{
			string strValue = null;
			foreach (var p in parameters)
			{
				if (p.Value == null)
				{
					strValue = p.Key;
					break;
				}
				if (key.Equals(p.Key, StringComparison.OrdinalIgnoreCase))
				{
					strValue = p.Value;
					break;
				}
			}

			if (strValue == null)
			{
				value = default(T);
				return false;
			}

			value = (T)Convert.ChangeType(strValue, typeof(T));
			return true;
		}

		protected Tuple<string, string> parseTableAndColumn(string value)
		{
			var indexOfPeriod = value.LastIndexOf('.');
			if (indexOfPeriod < 0)
				return Tuple.Create(value, (string)null);
			return Tuple.Create(value.Substring(0, indexOfPeriod), value.Substring(indexOfPeriod + 1));
		}

		/// <summary>
		/// Example: ForPlatform MySql with the pair (Method, "A.B.Run") gives "--[mysql:
		/// Method(Method = A.B.Run)]". A pair with a null key is written by its value alone, and
		/// the parentheses are left out when there are no pairs.
		/// </summary>
		public virtual string ToAttributeString()
		{
			var name = this.Aliases[0];
			var arguments = string.Join(", ",
				CollectKvPairs()
					.Select(kv => kv.Key == null
						? quoteIfNeeded(kv.Value)
						: $"{kv.Key} = {quoteIfNeeded(kv.Value)}"));

			var prefix = ForPlatform != null ? PlatformForAttributeReaderWriter.ToString(ForPlatform.Value) : String.Empty;

			if (!string.IsNullOrWhiteSpace(arguments))
				arguments = "(" + arguments + ")";

			return $"--[{prefix}{name}{arguments}]";
		}

		protected virtual IEnumerable<KeyValuePair<string, object>> CollectKvPairs()
		{
			yield break;
		}

		/// <summary>
		/// Only strings containing whitespace are wrapped in quotes. Other values use the invariant
		/// culture, so a bool is written as "True".
		/// </summary>
		private string quoteIfNeeded(object val)
		{
			if (val is string str && str.Any(c => char.IsWhiteSpace(c)))
				return "\"" + val + "\"";

			return Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture);
		}

		public abstract string[] Aliases { get; }
	}

	/// <summary>
	/// Written back as a "---" line holding its name, not in bracket form.
	/// </summary>
	public class Display : BatchAttributeBase
	{
		private static readonly string[] aliases = new[] {"Display"};

		public override string[] Aliases => aliases;
		
		public string Name;
		public int Weight;
		public string Hint;

		public override void ReadParameters(List<KeyValuePair<string, string>> parameters)
		{
			base.ReadParameters(parameters);
			tryGetMainParameter(parameters, "Name", out Name);
		}

		public override string ToAttributeString()
		{
			return $"---{Name}";
		}

		protected override IEnumerable<KeyValuePair<string, object>> CollectKvPairs()
		{
			yield return new KeyValuePair<string, object>("Name", Name);
		}
	}

}
