using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml;
using System.Xml.Linq;
using JALMEFEN.DbServices.Model.ImportExport.Links;

namespace JALMEFEN.DbServices.Model.ImportExport
{
	/// <summary>
	/// Relations of an export: the root table and the links that tie the other tables to it.
	/// Table names are matched ignoring case everywhere.
	/// </summary>
	public class ExportTemplate
	{
		public ExportTemplate(string rootTable)
		{
			RootTable = rootTable;
		}

		/// <summary>
		/// The table the exported entity starts from.
		/// </summary>
		public string RootTable { get; set; }

		/// <summary>
		/// Unique key of the root table in the side form "Table(Col1, Col2)"; null when not set.
		/// </summary>
		public string RootTableUniqueKeysStr { get; set; }

		/// <summary>
		/// Identity column of the root table; it is not written into the data and gets a new value
		/// on import. Null when the root table has none.
		/// </summary>
		public string RootTableIdentity { get; set; }

		/// <summary>
		/// Rows of the entity are shared between tenants and stay shared on upgrade.
		/// </summary>
		public bool IsStableSharing { get; set; }

		/// <summary>
		/// Version stamp of the relations (yyyyMMdd); null for templates that carry none.
		/// </summary>
		public int? RelationsVersion { get; set; }

		public readonly List<TableLinkBase> Links = new List<TableLinkBase>();

		/// <summary>
		/// The root table first, then every table at either end of a link, in the order of the
		/// links; each name once.
		/// </summary>
		public IEnumerable<string> Tables
		{
			get
			{
				var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				if (!string.IsNullOrEmpty(RootTable) && seen.Add(RootTable))
					yield return RootTable;
				foreach (var link in Links)
				{
					if (seen.Add(link.SourceTable))
						yield return link.SourceTable;
					if (seen.Add(link.TargetTable))
						yield return link.TargetTable;
				}
			}
		}

		/// <summary>
		/// Every link that touches the table, in the direction leading away from it: source-to-target
		/// when the table is the source, target-to-source when it is the target. A link from the table
		/// to itself is given in both directions. With includeOnlyNonEmptyLinks, links without
		/// columns are left out.
		/// </summary>
		public IEnumerable<LinkAndItsDirection> GetAllLinksDirectedFrom(string table, bool includeOnlyNonEmptyLinks)
		{
			foreach (var link in Links)
			{
				if (includeOnlyNonEmptyLinks && link.Columns.Count == 0)
					continue;
				if (sameName(link.SourceTable, table))
					yield return new LinkAndItsDirection(link, LinkDirection.SourceToTarget);
				if (sameName(link.TargetTable, table))
					yield return new LinkAndItsDirection(link, LinkDirection.TargetToSource);
			}
		}

		/// <summary>
		/// Links between the two tables, directed from the first to the second. A link from a table
		/// to itself is given once, source-to-target.
		/// </summary>
		public IEnumerable<LinkAndItsDirection> GetLinksBetween(string fromTable, string toTable)
		{
			foreach (var link in Links)
			{
				if (sameName(link.SourceTable, fromTable) && sameName(link.TargetTable, toTable))
					yield return new LinkAndItsDirection(link, LinkDirection.SourceToTarget);
				else if (sameName(link.SourceTable, toTable) && sameName(link.TargetTable, fromTable))
					yield return new LinkAndItsDirection(link, LinkDirection.TargetToSource);
			}
		}

		public IEnumerable<TableLinkBase> GetAllLinksFor(string table)
		{
			return Links.Where(l => sameName(l.SourceTable, table) || sameName(l.TargetTable, table));
		}

		/// <summary>
		/// Links whose target is the table.
		/// </summary>
		public IEnumerable<TableLinkBase> GetIncomingLinksFor(string table)
		{
			return Links.Where(l => sameName(l.TargetTable, table));
		}

		/// <summary>
		/// Links whose source is the table.
		/// </summary>
		public IEnumerable<TableLinkBase> GetOutcomingLinksFor(string table)
		{
			return Links.Where(l => sameName(l.SourceTable, table));
		}

		/// <summary>
		/// Finds the link leading from parentTable to childTable whose columns, in that direction, are
		/// the given (origin, destination) pairs, as LinkAndItsDirection.AllColumnsToString lists them.
		/// Throws when there is none.
		/// </summary>
		public LinkAndItsDirection FindLink(string childTable, string parentTable, List<Tuple<string, string>> columnPairs)
		{
			foreach (var link in Links)
			{
				foreach (var direction in new[] { LinkDirection.SourceToTarget, LinkDirection.TargetToSource })
				{
					if (!sameName(link.GetTableNameFor(direction.Origin()), parentTable)
					    || !sameName(link.GetTableNameFor(direction.Destination()), childTable)
					    || link.Columns.Count != columnPairs.Count)
						continue;

					bool forward = direction == LinkDirection.SourceToTarget;
					bool allMatch = true;
					for (int i = 0; i < columnPairs.Count && allMatch; i++)
					{
						var pair = link.Columns[i];
						allMatch = sameName(forward ? pair.Item1 : pair.Item2, columnPairs[i].Item1)
						           && sameName(forward ? pair.Item2 : pair.Item1, columnPairs[i].Item2);
					}

					if (allMatch)
						return new LinkAndItsDirection(link, direction);
				}
			}

			throw new InvalidOperationException(string.Format("The relations of {0} have no link from {1} to {2} on columns {3}",
				RootTable, parentTable, childTable, string.Join(", ", columnPairs.Select(p => p.Item1 + " = " + p.Item2))));
		}

		private static bool sameName(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Reads and writes the relations as XML:
		/// <code>
		/// &lt;relations root="Contact" root-identity="ContactID" unique-key="Contact(DisplayName)" stable-sharing="true" version="20240101"&gt;
		///   &lt;link type="Weak" from="Address(ContactID)" to="Contact(ContactID)" linkname="..." unique-key="Address(AddressID)"
		///         mutable="true" recursive="true" include-parents="false" split-location="true" forbid-changes-on="Target" baseurl="..."/&gt;
		/// &lt;/relations&gt;
		/// </code>
		/// The type of a link is its class name without "TableLink"; sides are "Table(Col1, Col2)" with
		/// the columns paired by position. Attributes of a link other than the listed ones are its
		/// custom properties.
		/// </summary>
		public static class XmlSerializer
		{
			internal const string RelationsElement = "relations";
			private const string LinkElement = "link";

			private const string RootAttr = "root";
			private const string RootIdentityAttr = "root-identity";
			private const string UniqueKeyAttr = "unique-key";
			private const string StableSharingAttr = "stable-sharing";
			private const string VersionAttr = "version";

			private const string TypeAttr = "type";
			private const string FromAttr = "from";
			private const string ToAttr = "to";
			private const string LinkNameAttr = "linkname";
			private const string MutableAttr = "mutable";
			private const string RecursiveAttr = "recursive";
			private const string IncludeParentsAttr = "include-parents";
			private const string SplitLocationAttr = "split-location";
			private const string ForbidChangesOnAttr = "forbid-changes-on";

			private static readonly HashSet<string> StandardLinkAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{
				TypeAttr, FromAttr, ToAttr, LinkNameAttr, UniqueKeyAttr, MutableAttr, RecursiveAttr, IncludeParentsAttr, SplitLocationAttr, ForbidChangesOnAttr
			};

			/// <summary>
			/// Reads a template file: either a relations document or any document holding a relations
			/// element below its root (e.g. an exported data set).
			/// </summary>
			public static ExportTemplate Read(string fileName)
			{
				XDocument doc;
				var settings = new XmlReaderSettings { CheckCharacters = false, DtdProcessing = DtdProcessing.Prohibit };
				using (var reader = System.Xml.XmlReader.Create(fileName, settings))
				{
					doc = XDocument.Load(reader);
				}

				var xRelations = doc.Root != null && doc.Root.Name.LocalName == RelationsElement
					? doc.Root
					: doc.Root?.Element(RelationsElement);
				if (xRelations == null)
					throw new InvalidOperationException(MsgNotLocalizable.CantLoadXml);

				return Read(xRelations);
			}

			internal static ExportTemplate Read(XElement xRelations)
			{
				var rootAttr = xRelations.Attribute(RootAttr);
				if (rootAttr == null || string.IsNullOrWhiteSpace(rootAttr.Value))
					throw new InvalidOperationException(MsgNotLocalizable.CantLoadXml);

				var template = new ExportTemplate(rootAttr.Value.Trim())
				{
					RootTableIdentity = nullIfBlank(xRelations.Attribute(RootIdentityAttr)?.Value),
					RootTableUniqueKeysStr = nullIfBlank(xRelations.Attribute(UniqueKeyAttr)?.Value),
					IsStableSharing = parseBool(xRelations.Attribute(StableSharingAttr)?.Value) ?? false,
				};
				var version = xRelations.Attribute(VersionAttr)?.Value;
				if (!string.IsNullOrWhiteSpace(version))
					template.RelationsVersion = int.Parse(version, NumberStyles.Integer, CultureInfo.InvariantCulture);

				foreach (var xLink in xRelations.Elements(LinkElement))
				{
					template.Links.Add(readLink(xLink));
				}

				return template;
			}

			private static TableLinkBase readLink(XElement xLink)
			{
				string type = xLink.Attribute(TypeAttr)?.Value;
				string from = xLink.Attribute(FromAttr)?.Value;
				if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(from))
					throw new InvalidOperationException("A link of the relations needs the attributes type and from: " + xLink);

				var source = parseSide(from);
				var target = parseSide(xLink.Attribute(ToAttr)?.Value ?? string.Empty, true);
				if (target != null && target.Item2.Count != source.Item2.Count)
					throw new InvalidOperationException(string.Format("The sides of the link {0} -> {1} have different numbers of columns", from, xLink.Attribute(ToAttr)?.Value));

				var columns = target == null
					? new List<Tuple<string, string>>()
					: source.Item2.Zip(target.Item2, Tuple.Create).ToList();
				var link = createLink(type.Trim(), source.Item1, source.Item2, target?.Item1, columns);

				link.LinkName = nullIfBlank(xLink.Attribute(LinkNameAttr)?.Value);
				link.UniqueKeysString = nullIfBlank(xLink.Attribute(UniqueKeyAttr)?.Value);
				link.Mutable = parseBool(xLink.Attribute(MutableAttr)?.Value) ?? false;
				link.CanRecursivellyNest = parseBool(xLink.Attribute(RecursiveAttr)?.Value) ?? false;
				link.IncludeParents = parseBool(xLink.Attribute(IncludeParentsAttr)?.Value);
				link.CanSplitLocation = parseBool(xLink.Attribute(SplitLocationAttr)?.Value) ?? false;
				var forbid = xLink.Attribute(ForbidChangesOnAttr)?.Value;
				if (!string.IsNullOrWhiteSpace(forbid))
					link.ForbidChagesOn = (LinkSide)Enum.Parse(typeof(LinkSide), forbid.Trim(), true);

				var custom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (var attr in xLink.Attributes().Where(a => !a.IsNamespaceDeclaration && !StandardLinkAttributes.Contains(a.Name.LocalName)))
				{
					custom[attr.Name.LocalName] = attr.Value;
				}
				link.InitializeCustomProperties(custom);

				return link;
			}

			/// <summary>
			/// Creates the link class named "TableLink" + type. Constructors are taken by their number
			/// of parameters: (source, target, column pairs); (source table, first source column), as
			/// for Note links; (source table), as for RowKvExt links, whose target follows from it.
			/// </summary>
			private static TableLinkBase createLink(string type, string source, List<string> sourceColumns, string target, List<Tuple<string, string>> columns)
			{
				const string prefix = "TableLink";
				string className = type.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? type : prefix + type;
				Type linkType = typeof(TableLinkBase).Assembly.GetType(typeof(TableLinkBase).Namespace + "." + className, false, true);
				if (linkType == null || linkType.IsAbstract || !typeof(TableLinkBase).IsAssignableFrom(linkType))
					throw new InvalidOperationException("Unknown type of link: " + type);

				var ctors = linkType.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
				try
				{
					var ctor3 = ctors.FirstOrDefault(c => c.GetParameters().Length == 3);
					if (ctor3 != null)
					{
						if (target == null)
							throw new InvalidOperationException(string.Format("The {0} link from {1} needs the attribute to", type, source));
						return (TableLinkBase)ctor3.Invoke(new object[] { source, target, columns });
					}

					var ctor2 = ctors.FirstOrDefault(c => c.GetParameters().Length == 2);
					if (ctor2 != null)
					{
						if (sourceColumns.Count != 1)
							throw new InvalidOperationException(string.Format("The {0} link from {1} needs exactly one column", type, source));
						return (TableLinkBase)ctor2.Invoke(new object[] { source, sourceColumns[0] });
					}

					var ctor1 = ctors.FirstOrDefault(c => c.GetParameters().Length == 1);
					if (ctor1 != null)
						return (TableLinkBase)ctor1.Invoke(new object[] { source });
				}
				catch (TargetInvocationException ex) when (ex.InnerException != null)
				{
					ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
					throw;
				}

				throw new InvalidOperationException("No suitable constructor for the link type " + type);
			}

			public static void WriteTo(ExportTemplate template, System.Xml.XmlWriter xs)
			{
				xs.WriteStartElement(RelationsElement);
				xs.WriteAttributeString(RootAttr, template.RootTable);
				if (!string.IsNullOrEmpty(template.RootTableIdentity))
					xs.WriteAttributeString(RootIdentityAttr, template.RootTableIdentity);
				if (!string.IsNullOrEmpty(template.RootTableUniqueKeysStr))
					xs.WriteAttributeString(UniqueKeyAttr, template.RootTableUniqueKeysStr);
				if (template.IsStableSharing)
					xs.WriteAttributeString(StableSharingAttr, "true");
				if (template.RelationsVersion.HasValue)
					xs.WriteAttributeString(VersionAttr, template.RelationsVersion.Value.ToString(CultureInfo.InvariantCulture));

				foreach (var link in template.Links)
				{
					xs.WriteStartElement(LinkElement);
					xs.WriteAttributeString(TypeAttr, link.GetLinkType());
					xs.WriteAttributeString(FromAttr, SideToString(link.SourceTable, link.Columns.Select(c => c.Item1)));
					xs.WriteAttributeString(ToAttr, SideToString(link.TargetTable, link.Columns.Select(c => c.Item2)));
					if (!string.IsNullOrEmpty(link.LinkName))
						xs.WriteAttributeString(LinkNameAttr, link.LinkName);
					if (!string.IsNullOrEmpty(link.UniqueKeysString))
						xs.WriteAttributeString(UniqueKeyAttr, link.UniqueKeysString);
					if (link.Mutable)
						xs.WriteAttributeString(MutableAttr, "true");
					if (link.CanRecursivellyNest)
						xs.WriteAttributeString(RecursiveAttr, "true");
					if (link.IncludeParents.HasValue)
						xs.WriteAttributeString(IncludeParentsAttr, link.IncludeParents.Value ? "true" : "false");
					if (link.CanSplitLocation)
						xs.WriteAttributeString(SplitLocationAttr, "true");
					if (link.ForbidChagesOn.HasValue)
						xs.WriteAttributeString(ForbidChangesOnAttr, link.ForbidChagesOn.Value.ToString());

					foreach (var property in link.GetCustomProperties())
					{
						if (property.Value != null && !StandardLinkAttributes.Contains(property.Key))
							xs.WriteAttributeString(property.Key, property.Value);
					}

					xs.WriteEndElement(); //link
				}

				xs.WriteEndElement(); //relations
			}

			/// <summary>
			/// Parses unique keys given as "Table(Col1, Col2)" and checks that they belong to the
			/// table; returns null when no keys are given.
			/// </summary>
			public static List<string> ParseAndChekUniqueKeys(string keys, string tableName)
			{
				if (string.IsNullOrWhiteSpace(keys))
					return null;

				var side = parseSide(keys);
				if (!sameName(side.Item1, tableName))
					throw new InvalidOperationException(MsgNotLocalizable.UniqueKeysWrongTableError.format(keys, tableName));

				return side.Item2;
			}

			/// <summary>
			/// Gives "Table(Col1, Col2)", or just "Table" when there are no columns.
			/// </summary>
			public static string SideToString(string tableName, IEnumerable<string> columns)
			{
				var list = columns?.ToList() ?? new List<string>();
				return list.Count == 0 ? tableName : tableName + "(" + string.Join(", ", list) + ")";
			}

			/// <summary>
			/// Splits "Table(Col1, Col2)" or "Table" into the table and its columns. A blank side gives
			/// null when allowBlank is set.
			/// </summary>
			private static Tuple<string, List<string>> parseSide(string side, bool allowBlank = false)
			{
				string text = side.Trim();
				if (text.Length == 0 && allowBlank)
					return null;

				string table = text;
				var columns = new List<string>();
				int open = text.IndexOf('(');
				if (open >= 0)
				{
					if (!text.EndsWith(")"))
						throw new FormatException(MsgNotLocalizable.CantParseSide + side);
					table = text.Substring(0, open).Trim();
					columns.AddRange(text.Substring(open + 1, text.Length - open - 2)
						.Split(',')
						.Select(c => c.Trim())
						.Where(c => c.Length > 0));
				}

				if (table.Length == 0 || table.IndexOfAny(new[] { ',', '(', ')', '=' }) >= 0)
					throw new FormatException(MsgNotLocalizable.CantParseSide + side);

				return Tuple.Create(table, columns);
			}

			private static bool? parseBool(string value)
			{
				if (string.IsNullOrWhiteSpace(value))
					return null;
				value = value.Trim();
				if (value == "1")
					return true;
				if (value == "0")
					return false;
				return bool.Parse(value);
			}

			private static string nullIfBlank(string value)
			{
				return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
			}
		}
	}
}
