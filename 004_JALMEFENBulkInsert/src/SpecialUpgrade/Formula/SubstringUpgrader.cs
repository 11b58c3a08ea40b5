/*
 * Finds stored formulas that mention Substring( in report row definitions, report column headers
 * and generic inquiry row styles, and produces one update command per matching row that rewrites
 * the formula. A formula that starts with "=" is HTML-decoded, parsed with UpgraderFormulaParser,
 * passed through ToOneBasedNodeTransformVisitor, and written back encoded with its "=" restored.
 * Each table reader first collects row keys and rewritten text into a list, then maps them to
 * update commands keyed by a small private struct. TryUpdateXml applies the same rewrite to
 * formula text inside report XML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using JALMEFEN.BulkInsert.SpecialUpgrade.UserReports;

using JALMEFEN.Common;
using JALMEFEN.Common.Extensions;
using JALMEFEN.Common.Parser;
using JALMEFEN.Common.Parser.Visitors;

using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;

#nullable enable

namespace JALMEFEN.BulkInsert.SpecialUpgrade.Formula
{
	public static class SubstringUpgrader
	{
		/// <summary>
		/// All three table readers run as soon as this method is called, because none of them is an
		/// iterator; only building the update commands waits until the result is enumerated.
		/// </summary>
		public static IEnumerable<CommandBase> UpgradeSubstringDuringDbMaintenance(PointDbmsBase point)
			=> UpgradeGenericInquiry(point).Concat(UpgradeRMRow(point)).Concat(UpgradeRMColumnHeader(point));

		 private static IEnumerable<CommandBase> UpgradeRMRow(PointDbmsBase point)
		{
			// The LIKE filter narrows the read to rows whose Formula mentions Substring(. Columns
			// come back in the listed order, which the row indexes below depend on.
			IEnumerable<object[]> rows = point
				.GetTable("RMRow", FileMode.Open)
				.ReadRows(
					Yaql.and(Yaql.isNotNull(Yaql.column("Formula")), Yaql.like(Yaql.column("Formula"), "%Substring(%")),
					null,
					Yaql.column("CompanyID"),
					Yaql.column("RowSetCode"),
					Yaql.column("RowNbr"),
					Yaql.column("Formula"));

			var updateParameters = new List<Tuple<RMRowKey, string>>();

			foreach (object[] row in rows)
			{
				// These casts unbox, so the columns must arrive as exactly int, string and short;
				// any other stored numeric type throws InvalidCastException.
				var key = new RMRowKey() { CompanyID = (int)row[0], RowSetCode = (string)row[1], RowNbr = (short)row[2] };

				updateParameters.Add(Tuple.Create(key, GetUpdatedFormula((string)row[3])));
			}

			// Every matching row gets an update, even when GetUpdatedFormula returns the text
			// unchanged.
			return updateParameters
				.Select((k) => new CmdUpdate("RMRow") { Condition = k.Item1.toCondition() }.set("Formula", Yaql.constant(k.Item2, SqlDbType.Variant)));
		}

		private static IEnumerable<CommandBase> UpgradeRMColumnHeader(PointDbmsBase point)
		{
			// Same read as UpgradeRMRow, but the key has four columns, so the formula sits at
			// index 4.
			IEnumerable<object[]> rows = point
				.GetTable("RMColumnHeader", FileMode.Open)
				.ReadRows(
					Yaql.and(Yaql.isNotNull(Yaql.column("Formula")), Yaql.like(Yaql.column("Formula"), "%Substring(%")),
					null,
					Yaql.column("CompanyID"),
					Yaql.column("ColumnSetCode"),
					Yaql.column("ColumnCode"),
					Yaql.column("HeaderNbr"),
					Yaql.column("Formula"));

			var updateParameters = new List<Tuple<RMColumnHeaderKey, string>>();

			foreach (object[] row in rows)
			{
				var key = new RMColumnHeaderKey() { CompanyID = (int)row[0], ColumnSetCode = (string)row[1], ColumnCode = (string)row[2], HeaderNbr = (short)row[3] };

				updateParameters.Add(Tuple.Create(key, GetUpdatedFormula((string)row[4])));
			}

			return updateParameters
				.Select((k) => new CmdUpdate("RMColumnHeader") { Condition = k.Item1.toCondition() }.set("Formula", Yaql.constant(k.Item2, SqlDbType.Variant)));
		}

		private static IEnumerable<CommandBase> UpgradeGenericInquiry(PointDbmsBase point)
		{
			// Generic inquiry designs keep the formula in RowStyleFormula and are keyed by a Guid
			// DesignID rather than a code.
			IEnumerable<object[]> designs = point
				.GetTable("GIDesign", FileMode.Open)
				.ReadRows(
					Yaql.and(Yaql.isNotNull(Yaql.column("RowStyleFormula")), Yaql.like(Yaql.column("RowStyleFormula"), "%Substring(%")),
					null,
					Yaql.column("CompanyID"),
					Yaql.column("DesignID"),
					Yaql.column("RowStyleFormula"));

			var updateParameters = new List<Tuple<GIDesingKey, string>>();

			foreach (object[] row in designs)
			{
				var key = new GIDesingKey() { CompanyID = (int)row[0], DesignID = (Guid)row[1] };

				updateParameters.Add(Tuple.Create(key, GetUpdatedFormula((string)row[2])));
			}

			return updateParameters
				.Select((k) => new CmdUpdate("GIDesign") { Condition = k.Item1.toCondition() }.set("RowStyleFormula", Yaql.constant(k.Item2, SqlDbType.Variant)));
		}
		private struct GIDesingKey
		{
			public int CompanyID;
			public Guid DesignID;

			public YaqlCondition toCondition()
			{
				return
					Yaql.and(
						Yaql.eq(Yaql.column("CompanyID"), CompanyID),
						Yaql.eq(Yaql.column("DesignID"), DesignID)
					);
			}
		}
		private struct RMRowKey
		{
			public int CompanyID;
			public string? RowSetCode;
			public short RowNbr;

			public YaqlCondition toCondition()
			{
				return
					Yaql.and(
						Yaql.eq(Yaql.column("CompanyID"), CompanyID),
						Yaql.and(
							Yaql.eq(Yaql.column("RowSetCode"), RowSetCode),
							Yaql.eq(Yaql.column("RowNbr"), RowNbr)
						)
					);
			}
		}
		private struct RMColumnHeaderKey
		{
			public int CompanyID;
			public string? ColumnSetCode;
			public string? ColumnCode;
			public short HeaderNbr;

			public YaqlCondition toCondition()
			{
				return
					Yaql.and(
						Yaql.eq(Yaql.column("CompanyID"), CompanyID),
						Yaql.and(
							Yaql.and(
								Yaql.eq(Yaql.column("ColumnSetCode"), ColumnSetCode),
								Yaql.eq(Yaql.column("ColumnCode"), ColumnCode)
							),
							Yaql.eq(Yaql.column("HeaderNbr"), HeaderNbr)
						)
					);
			}
		}

		/// <summary>
		/// Reads each UserReport whose Xml mentions Substring( and rewrites its formula elements in
		/// place through TryUpdateXml. It then serializes the whole document again; a report with
		/// nothing to rewrite produces no command.
		/// </summary>
		private static IEnumerable<CommandBase> UpgradeUserReports(PointDbmsBase point)
		{
			IEnumerable<object[]> reports = point
				.GetTable("UserReport", FileMode.Open)
				.ReadRows(
					Yaql.like(Yaql.column("Xml"), "%Substring(%"),
					null,
					Yaql.column("CompanyID"),
					Yaql.column("ReportFileName"),
					Yaql.column("Version"),
					Yaql.column("Xml"));

			var updateParameters = new List<Tuple<UpgradeHelper.ReportKey, string>>();

			foreach (object[] row in reports)
			{
				var xmlString = (string)row[3];
				// Malformed Xml makes XDocument.Parse throw XmlException, which stops this method
				// before any commands are returned.
				var doc = XDocument.Parse(xmlString);
				if (TryUpdateXml(doc.Root))
				{
					var key = new UpgradeHelper.ReportKey() { CompanyID = (int)row[0], ReportFileName = (string)row[1], Version = (int)row[2] };
					var resultBuilder = new StringBuilder();
					using (TextWriter writer = new StringWriter(resultBuilder, System.Globalization.CultureInfo.InvariantCulture))
					{
						doc.Save(writer);
						updateParameters.Add(Tuple.Create(key, writer.ToString()));
					}
				}
			}

			return updateParameters
				.Select((k) => new CmdUpdate("UserReport") { Condition = k.Item1.toCondition() }.set("Xml", Yaql.constant(k.Item2, SqlDbType.Variant)));
		}
		public static bool TryUpdateXml(XElement element)
		{
			// Only leaf elements whose text starts with "=" qualify, because Value on an element
			// with children joins all of the nested text. Substring( is matched ignoring case, so
			// =SUBSTRING( also qualifies. Descendants does not include element itself.
			List<XElement> formulaElements =
				element.Descendants()
				.Where(o => !o.HasElements && o.Value.StartsWith("=") && o.Value.IndexOf("Substring(", StringComparison.OrdinalIgnoreCase) >= 0)
				.ToList();

			// Returning false tells the caller nothing changed, so no serialization or update is
			// needed.
			if (!formulaElements.Any())
			{
				return false;
			}

			foreach (XElement xElement in formulaElements)
			{
				string updatedFormula = GetUpdatedFormula(xElement.Value);

				// Each qualifying element is overwritten, and true is returned even if every
				// rewrite yields the same text.
				xElement.SetValue(updatedFormula);
			}

			return true;
		}

		public static string GetUpdatedFormula(string formula)
		{
			// Null, empty and text without a leading "=" are not treated as formulas and are
			// returned untouched.
			if (string.IsNullOrEmpty(formula) || !formula.StartsWith("="))
			{
				return formula;
			}
			// The leading "=" is stripped and DecodeHtml is applied before parsing, and EncodeHtml
			// is applied to the output. This way the stored text keeps the same encoding on both
			// sides; for example, "=Substring(...)" is parsed as "Substring(...)".
			ExpressionNode node = UpgraderFormulaParser.Parse(formula.Substring(1).DecodeHtml());
			// The visitor's result replaces node, and only that returned tree is rendered below.
			node = (ExpressionNode)node.Accept(new ToOneBasedNodeTransformVisitor());

			return "=" + node.ToText().EncodeHtml();
		}
	}
}
