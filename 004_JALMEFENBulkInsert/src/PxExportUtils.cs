/*
 * Turns snapshot configuration into query objects and picks which tables a snapshot should hold.
 * ParseXmlNodeInclude reads one include element: a condition attribute becomes a select-all query
 * on the table with a raw condition, and join text is split off and handed to ParseJoin;
 * ResetColumn children become a reset transform; the preserve attribute makes the parsed WHERE
 * condition the rule's restriction. SelectTablesToIncludeIntoSnapshot walks the schema, drops
 * views and excluded tables, applies the caller's filter and keeps tables that have rows for the
 * given companies.
 */
using JALMEFEN.BulkInsert.Provider.RowTransforms;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace JALMEFEN.BulkInsert
{
  public static class PxExportUtils
  {
    /// <summary>
    /// Finds the next " JOIN " ignoring case; ParseJoin uses it to locate each join in the
    /// condition text.
    /// </summary>
    private static readonly SearcherCaseInsensetive _join = new SearcherCaseInsensetive(" JOIN ");

    #region XmlNode.ParseXmlNodeInclude

    private const string ConfigConditionAttribute = "condition";

    public const string ConfigAliasObsoleteAttribute = "alias";

    public const string ConfigPreserveAttribute = "preserve";

		/// <summary>
		/// Tables never offered for a snapshot whatever the caller's filter says; names are matched
		/// ignoring case.
		/// </summary>
		private static readonly HashSet<string> TablesToExcludeFromSnapshots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "AUScheduleHistory",
      "AUScheduleHost",
      "SearchIndex",
      "UPSnapshot",
      "UPSnapshotHistory",
      "UPSnapshotKvExt",
      "FSGPSTrackingHistory",
      "SMCustomizationPublishProgress",
      "Company",
      "CABankFeed", "CABankFeedCorpCard", "CABankFeedDetail", "CABankFeedExpense", "CABankFeedUser", "CABankFeedAccountMapping",
      "SearchIndexEntityRank",
      "InventorySearchIndex",
      "SMLicenseResourceInstallation",
      "SMLicenseResourceChart",
      "SMLicenseResourceSplit",
      "SMLicenseResourceUsageDetailsTmp",
      "SMLicenseResourceUsageDetails",
      "SMLicenseResourceDayUsageAggregated",
      "SMLicenseResourceParamLimits",
      "SMLicenseResourceDailyUsageSummary",
      "SMLicenseResourceUsageDetailsPacked",
    };

		private const string ConfigResetColumnElement = "ResetColumn";
    private const string ConfigNameAttribute = "name";
    private const string ConfigValueAttribute = "value";

    /// <summary>
    /// Convenience overload that honours the preserve attribute and discards the obsolete-alias
    /// flag.
    /// </summary>
    public static TableForSnapshot ParseXmlNodeInclude(this XmlNode node, string table)
    {
      return ParseXmlNodeInclude(node, table, false, out _);
    }

    public static TableForSnapshot ParseXmlNodeInclude(
      this XmlNode node,
      string table,
      bool ignorePreserve,
      out bool obsoleteAliasElement)
    {
      string conditionText = node.Attributes[ConfigConditionAttribute]?.Value;
      string aliasValue = node.Attributes[ConfigAliasObsoleteAttribute]?.Value;
      string preserveValue = node.Attributes[ConfigPreserveAttribute]?.Value;
      // Preserve is on only when the attribute reads "true" in any letter case and the caller did
      // not ask to ignore it.
      bool preserve = !ignorePreserve && string.Equals(preserveValue, bool.TrueString, StringComparison.OrdinalIgnoreCase);
      // An alias attribute marks the obsolete element form: the flag is raised and null returned
      // before any other parsing.
      if (aliasValue != null)
      {
        obsoleteAliasElement = true;
        return null;
      }

      // With no condition attribute the rule simply reads the whole schema table.
      YaqlTable tableToTransform = Yaql.schemaTable(table);
      YaqlCondition yaqlCondition = null;
      if(conditionText != null)
      {
        YaqlTableQuery tableQuery;
        // The table is wrapped in a query selecting table.* so joins and a condition can be
        // attached to it.
        tableToTransform = tableQuery = new YaqlTableQuery(tableToTransform, (List<YaqlJoin>)null, table);
        tableQuery.Columns.Add(new YaqlScalarAlilased(Yaql.columnWildCard(table)));
        if(conditionText.IndexOf("join ", StringComparison.OrdinalIgnoreCase) >= 0)
        {
          // Example: "INNER JOIN B b ON b.X = T.X WHERE b.Y = 1" gives the raw condition "WHERE
          // b.Y = 1", keyword included, and ParseJoin gets only the text before " where ". With
          // join text but no WHERE, yaqlCondition stays null, so preserve yields no restriction.
          int indexOfWhere = conditionText.IndexOf(" where ", StringComparison.OrdinalIgnoreCase);
          if(indexOfWhere > 0)
          {
            tableQuery.Condition = yaqlCondition = Yaql.rawCondition(conditionText.Substring(indexOfWhere).Trim());
            conditionText = conditionText.Substring(0, indexOfWhere);
          }
          ParseJoin(conditionText, tableQuery);
        }
        else
        {
          tableQuery.Condition = yaqlCondition = Yaql.rawCondition(conditionText);
        }
      }
      
      ResetbasedTransform transform = null;
      // A ResetColumn child with a non-empty name adds a reset for that column; one without a
      // value attribute calls Clear on the transform, which stays non-null. Other elements and
      // unnamed children are skipped.
      foreach(XmlNode childNode in node.ChildNodes)
      {
        if((childNode.NodeType != XmlNodeType.Element) || (childNode.Name != ConfigResetColumnElement))
          continue;
        XmlAttribute nameAttribute = childNode.Attributes[ConfigNameAttribute];
        XmlAttribute valueAttribute = childNode.Attributes[ConfigValueAttribute];
        if(string.IsNullOrEmpty(nameAttribute?.Value))
          continue;
        if(transform == null)
          transform = new ResetbasedTransform();
        if(valueAttribute != null)
          transform.AddReset(nameAttribute.Value, ResetValue.Parse(valueAttribute.Value));
        else
          transform.Clear();
      }

      obsoleteAliasElement = false;
      // Restriction is set only for preserve rules, and only when a WHERE condition was actually
      // parsed.
      return new TableForSnapshot()
      {
        Transform = transform,
        TableQuery = tableToTransform,
        Restriction = preserve ? yaqlCondition : null
      };
    }

    /// <summary>
    /// Reads join text word by word and adds one join per JOIN keyword to the query, with its kind,
    /// table, optional alias and raw ON condition.
    /// </summary>
    private static void ParseJoin(string condition, YaqlTableQuery query)
    {
      int i = _join.indexIn(condition, 0);
      // Each pass reads the join kind, table and alias from firstWord, which the previous pass
      // left at the word before the next JOIN.
      int firstWord = 0;
      // The loop runs only while " JOIN " is found after position 0, so a word must precede the
      // first JOIN.
      while(i > 0)
      { 
        YaqlJoinType joinType = YaqlJoinType.INNER;
        string nextWord = StringExtensions.GetNextWord(condition, out firstWord, firstWord);
        // A word other than JOIN is read as a join type name ignoring case, falling back to INNER,
        // and the JOIN word after it is skipped.
        if(!nextWord.Equals("JOIN", StringComparison.OrdinalIgnoreCase))
        {
          if(!Enum.TryParse(nextWord, true, out joinType))
            joinType = YaqlJoinType.INNER;
          StringExtensions.GetNextWord(condition, out firstWord, firstWord);
        }
        string tableName = StringExtensions.GetNextWord(condition, out firstWord, firstWord);
        string alias = StringExtensions.GetNextWord(condition, out firstWord, firstWord);
        // When the word after the table is "on" there is no alias; otherwise the alias was read
        // and the following ON word is skipped.
        if(alias.Equals("on", StringComparison.OrdinalIgnoreCase))
          alias = null;
        else
          StringExtensions.GetNextWord(condition, out firstWord, firstWord);
        i = _join.indexIn(condition, firstWord);
        string joinCondition;
        if(i >= 0)
        {
          StringExtensions.GetPrevWord(condition, out int end, i);
          // When another JOIN follows, this condition stops before the word ahead of it; for "...
          // = A.X LEFT JOIN C c ON ..." it ends before "LEFT", and the next pass reads "LEFT" as
          // that join's kind.
          joinCondition = condition.Substring(firstWord, end - firstWord);
          firstWord = end;
        }
        else
        {
          // For the last join, the rest of the text is its condition.
          joinCondition = condition.Substring(firstWord);
        }
        query.Joins.Add(Yaql.join(tableName, alias, Yaql.rawCondition(joinCondition), joinType));
      }
    }

    #endregion

    #region PointDbmsBase.SelectTablesToIncludeIntoSnapshot

    /// <summary>
    /// Returns the schema tables that are not views, are not in either exclusion list and pass
    /// fnFilter, keeping each one that is forced by a company mask or has data for the given
    /// companies.
    /// </summary>
    public static IEnumerable<TableHeader> SelectTablesToIncludeIntoSnapshot(
      this PointDbmsBase source,
      Func<TableHeader, bool> fnFilter,
      bool forceTablesWithCompanyMask,
      params int[] companyIds)
    {
      YaqlCondition condition = Yaql.isIn(Yaql.column("CompanyID"), (IEnumerable<int>)companyIds);
      List<TableHeader> result = new List<TableHeader>();
      HashSet<string> excludedTables = TablesCopyingProvider.GetAllExcludedTables();
      foreach(TableHeader table in ((IEnumerable<TableHeader>)source.Schema).Where(
        t => !t.IsView && !TablesToExcludeFromSnapshots.Contains(t.Name) && !excludedTables.Contains(t.Name))
        .Where(fnFilter))
      {
        // Rows are filtered by CompanyID only when the table has that column and company IDs were
        // passed; otherwise any row counts. Example: ids {2, 3} keep a company table only if it
        // has a row with CompanyID 2 or 3.
        YaqlCondition restriction = table.HasCompanyId() && companyIds.Length != 0 ? condition : Yaql.trueCondition;
        // && binds tighter than ||, so when forced, a table with a company mask is taken without
        // running the data query.
        if(forceTablesWithCompanyMask && table.HasCompanyMask() || source.tableHasAnyData(table.Name, restriction))
          result.Add(table);
      }
      return result;
    }

    #endregion
  }
}
