/*
 * Decides which tables and which columns a comparison leaves out, using patterns given once to the
 * constructor. A table name matches either exactly, ignoring case, or through a '*' pattern. A
 * column entry is either a bare name, which applies to all tables, or a "table.column" pair.
 * ShouldSkipTable and GetColumnsToSkip only read the sets the constructor builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert.DataCompare
{
	public class TablesColumnsFilter
	{
		public const string WildCardSequence = "*";
		/// <summary>
		/// These two tables are excluded in addition to whatever the caller lists.
		/// </summary>
		private string[] alwaysExcludeTables = new[] { "UPHistory", "UPHistoryComponents" };
		private readonly List<string> toExcludeWildcard = new List<string>();
		private readonly HashSet<string> toExcludeExact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> colsExcludedGlobally = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, List<string>> colsExcludedPerTable = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

		public TablesColumnsFilter(string[] excludeTables, string[] excludeColumns)
		{
			// Union also drops duplicate entries; any entry containing '*' is kept as a pattern,
			// every other entry as an exact name.
			foreach (string tb in excludeTables.Union(alwaysExcludeTables))
			{
				if (tb.Contains(WildCardSequence))
					toExcludeWildcard.Add(tb);
				else
					toExcludeExact.Add(tb);
			}

			foreach (string str in excludeColumns)
			{
				// Only the first dot splits an entry. "Orders.Note" excludes Note from Orders
				// only, while "*.Note" or a bare "Note" excludes it from every table.
				var dotIndex = str.IndexOf('.');
				if (dotIndex < 0)
					colsExcludedGlobally.Add(str);
				else
				{
					string table = str.Substring(0, dotIndex);
					string col = str.Substring(dotIndex + 1);
					if (table == WildCardSequence)
						colsExcludedGlobally.Add(col);
					else
					{
						List<string> tableColumns;
						if (!colsExcludedPerTable.TryGetValue(table, out tableColumns))
							tableColumns = colsExcludedPerTable[table] = new List<string>();
						tableColumns.Add(col);
					}
				}
			}
		}

		public bool ShouldSkipTable(string tableName)
		{
			return toExcludeExact.Contains(tableName) || toExcludeWildcard.Any(c => checkWildCard(tableName, c));
		}

		private static bool checkWildCard(string tableName, string nameFilter)
		{
			// An empty pattern matches any table.
			if (String.IsNullOrEmpty(nameFilter))
				return true;
			bool wildcardAtEnd = nameFilter.EndsWith(WildCardSequence) && nameFilter.Length > WildCardSequence.Length;
			bool wildcardAtBeginning = nameFilter.StartsWith(WildCardSequence) && nameFilter.Length > WildCardSequence.Length;
			// "*abc*" tests containment, "abc*" a prefix and "*abc" a suffix, all ignoring case. A
			// lone "*", or a pattern with '*' only in the middle, fails these checks and falls
			// through to the exact, case-sensitive comparison at the end.
			if (wildcardAtBeginning && wildcardAtEnd && (nameFilter.Length > WildCardSequence.Length * 2))
			{
				string containedString = nameFilter.Substring(WildCardSequence.Length, nameFilter.Length - WildCardSequence.Length * 2);
				return 0 <= Thread.CurrentThread.CurrentCulture.CompareInfo.IndexOf(tableName, containedString, CompareOptions.OrdinalIgnoreCase);
			}
			if (wildcardAtEnd)
			{
				string beforePart = nameFilter.Substring(0, nameFilter.Length - WildCardSequence.Length);
				return tableName.StartsWith(beforePart, StringComparison.OrdinalIgnoreCase);
			}
			if (wildcardAtBeginning)
			{
				string afterPart = nameFilter.Substring(WildCardSequence.Length);
				return tableName.EndsWith(afterPart, StringComparison.OrdinalIgnoreCase);
			}
			return string.Equals(nameFilter, tableName);
		}

		public bool[] GetColumnsToSkip(TableHeader th)
		{
			List<string> perTableList;
			// A table without per-table entries gets only the global exclusions.
			perTableList = colsExcludedPerTable.TryGetValue(th.Name, out perTableList) ? perTableList : null;
			var result = new bool[th.Columns.Count];
			for (int i = 0; i < th.Columns.Count; i++)
			{
				string s = th.Columns[i].Name;
				var contained = colsExcludedGlobally.Contains(s);
				// Global names match ignoring case, while per-table names go through
				// List.Contains, which compares them case-sensitively.
				result[i] = contained || (perTableList != null && perTableList.Contains(s));
			}
			return result;
		}
	}
}
