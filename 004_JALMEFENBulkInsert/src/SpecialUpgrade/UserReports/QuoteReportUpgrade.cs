/*
 * Strips OpportunityID references from quote reports: filter expressions, parameters, viewer
 * fields and group expressions that use CRQuote.OpportunityID, plus the OpportunityID part of one
 * field-schema view name. Each of the four removal steps first checks that the report has a
 * matching CRQuote.QuoteNbr item of the same kind and leaves the report alone otherwise. The steps
 * run in a fixed order on the same XML tree, and each reports whether it changed anything.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.UserReports
{
	public class QuoteReportUpgrade : UserReportUpgrader
	{
		public int MaxVersionToUpgradeFrom
		{
			get => 20260515;
		}

		public int OrderNumber
		{
			get => 1;
		}

		public bool Upgrade(XElement entity)
		{
			bool reportChanged = false;

			reportChanged |= RemoveOpportunityIDFilterExpression(entity);
			reportChanged |= RemoveOpportunityIDParameter(entity);
			reportChanged |= RemoveOpportunityIDViewerField(entity);
			reportChanged |= RemoveOpportunityIDGroupExpression(entity);
			reportChanged |= RemoveOpportunityIDFromViewName(entity);

			return true;
		}

		private bool RemoveOpportunityIDFilterExpression(XElement entity)
		{
			// The QuoteNbr filter is the guard, so a report without it keeps its OpportunityID
			// filters untouched.
			bool hasSourceFilter = entity.Descendants().Any(a =>
				a.Name == "FilterExp" && a.Element("DataField")?.Value == "CRQuote.QuoteNbr");

			if (!hasSourceFilter)
			{
				return false;
			}

			bool removed = false;

			// ToArray collects the matches first, so the tree is not changed while the lazy
			// Descendants query over it is still being enumerated.
			foreach (var removedElement in entity.Descendants().Where(a =>
				a.Name == "FilterExp" && a.Element("DataField")?.Value == "CRQuote.OpportunityID").ToArray())
			{
				removedElement.Remove();
				removed = true;
			}

			return removed;
		}

		private bool RemoveOpportunityIDParameter(XElement entity)
		{
			// For parameters the guard is a substring match on ViewName, not equality, so any view
			// name containing CRQuote.QuoteNbr counts.
			bool hasSourceViewName = entity.Descendants().Any(a =>
				a.Name == "ReportParameter" && (a.Element("ViewName")?.Value?.Contains("CRQuote.QuoteNbr") ?? false));

			if (!hasSourceViewName)
			{
				return false;
			}

			bool removed = false;

			foreach (var removedElement in entity.Descendants().Where(a =>
				a.Name == "ReportParameter" && (a.Element("ViewName")?.Value.Contains("CRQuote.OpportunityID") ?? false)).ToArray())
			{
				removedElement.Remove();
				removed = true;
			}

			return removed;
		}

		private bool RemoveOpportunityIDViewerField(XElement entity)
		{
			bool hasSourceField = entity.Descendants().Any(a =>
				a.Name == "ViewerField" && a.Element("Name")?.Value == "CRQuote.QuoteNbr");

			if (!hasSourceField)
			{
				return false;
			}

			bool removed = false;

			foreach (var removedElement in entity.Descendants().Where(a =>
				a.Name == "ViewerField" && a.Element("Name")?.Value == "CRQuote.OpportunityID").ToArray())
			{
				removedElement.Remove();
				removed = true;
			}

			return removed;
		}

		private bool RemoveOpportunityIDGroupExpression(XElement entity)
		{
			bool hasSourceGroupExpression = entity.Descendants().Any(a =>
				a.Name == "GroupExp" && a.Element("DataField")?.Value == "CRQuote.QuoteNbr");

			if (!hasSourceGroupExpression)
			{
				return false;
			}

			bool removed = false;

			// Only the DataField child decides the match, so a group expression is removed
			// whatever else it holds.
			foreach (var removedElement in entity.Descendants().Where(a =>
				a.Name == "GroupExp" && a.Element("DataField")?.Value == "CRQuote.OpportunityID").ToArray())
			{
				removedElement.Remove();
				removed = true;
			}

			return removed;
		}

		private bool RemoveOpportunityIDFromViewName(XElement entity)
		{
			bool changed = false;

			// Only a ViewName exactly equal to the whole formula is touched, e.g.
			// =Report.GetFieldSchema('CRQuote.QuoteNbr,OpportunityID') becomes
			// =Report.GetFieldSchema('CRQuote.QuoteNbr').
			foreach (var viewNameElement in entity.Descendants().Where(a =>
				a.Name == "ViewName" && (a.Value?.Equals("=Report.GetFieldSchema('CRQuote.QuoteNbr,OpportunityID')") ?? false)))
			{
				string oldValue = viewNameElement.Value;
				string newValue = oldValue.Replace(",OpportunityID", string.Empty);
				if (newValue != oldValue)
				{
					viewNameElement.Value = newValue;

					changed = true;
				}
			}

			return changed;
		}
	}
}
