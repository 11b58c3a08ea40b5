/*
 * Copies rows from a source table into a destination table with INSERT ... SELECT, where chosen
 * destination columns take assigned expressions instead of same-named source columns.
 * buildUpInsertSelectPart produces the INSERT column list, SELECT list, FROM and joins, and getSQL
 * adds condition, ordering and an optional row cap for a single statement. CreateExecutor picks
 * how the copy is split: repeated offsets, repeated key ranges after the last copied primary key,
 * or one statement. Both batching executors build each statement lazily and decide whether to
 * continue from the row count their executeDbCommand stores.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.DbServices.Commands.Data
{
  public class CmdInsertSelect : CommandBase
  {
    /// <summary>
    /// Keys are destination column names, matched case-insensitively; a YaqlDefault value drops the
    /// column from the statement so the database fills it.
    /// </summary>
    public readonly Dictionary<string, YaqlScalar> AssignValues = new Dictionary<string, YaqlScalar>(StringComparer.OrdinalIgnoreCase);
    public readonly TableHeader Source;
    public readonly TableHeader Destination;
    public readonly string SourceTableTmpName;
    public YaqlCondition Condition;
    public int BatchSize;
    public CmdInsertSelect.PagingMethod paging;
    public readonly List<YaqlJoin> JoinedTables;
    public IEnumerable<YaqlScalar> OrderBy;

    public CmdInsertSelect(TableHeader to, TableHeader from, string renamed = null)
    {
      Source = from;
      Destination = to;
      SourceTableTmpName = renamed ?? from.Name;
      // OrderBy has no value yet here, so the test reduces to whether the source has a primary
      // key; if so, ordering defaults to its columns qualified with SourceTableTmpName, otherwise
      // OrderBy stays null.
      if ((OrderBy == null || !OrderBy.Any<YaqlScalar>()) && from.GetPrimaryKey() != null)
        OrderBy = from.GetPrimaryKey().Columns.Select<TableIndexOnColumn, YaqlColumn>(c => new YaqlColumn(c.Name, SourceTableTmpName)).ToArray<YaqlColumn>();
    }

    public CmdInsertSelect(
      TableHeader to,
      TableHeader from,
      List<YaqlJoin> joinedTables,
      string renamed = null)
      : this(to, from, renamed)
    {
      JoinedTables = joinedTables;
    }

    protected StringBuilder buildUpInsertSelectPart(CommandScripter scripter)
    {
      StringBuilder insertSql = new StringBuilder("INSERT INTO ");
      insertSql.Append(scripter.quoteTable(Destination.Name));
      insertSql.Append(" (");
      StringBuilder selectSql = new StringBuilder("SELECT ");
      // With OffsetByPkValue the batch cap is requested twice, as a top clause right after SELECT
      // here and as a limit clause at the end of getSQL; this needs the scripter to be a
      // DialectScripter.
      if (this.paging == CmdInsertSelect.PagingMethod.OffsetByPkValue)
        selectSql.Append(((DialectScripter) scripter).scriptTopClauseIfApplicable(BatchSize));
      bool hasJoins = JoinedTables != null;
      bool isFirstColumn = true;
      // Columns named tstamp, compared case-insensitively, are skipped. Example without joins:
      // destination Id, Name, tstamp with Name assigned v gives INSERT INTO Dest (Id, Name) SELECT
      // Id, v AS Name FROM Src, each name quoted by the scripter.
      foreach (TableColumn column in Destination.Columns)
      {
        if (!column.Name.Equals("tstamp", StringComparison.OrdinalIgnoreCase))
        {
          Source.IndexOfColumn(column.Name);
          YaqlScalar foundValue;
          YaqlScalar assignedValue = AssignValues.TryGetValue(column.Name, out foundValue) ? foundValue : null;
          YaqlDefault yaqlDefault;
          if ((yaqlDefault = assignedValue as YaqlDefault) != null)
          {
            // Leaving the column out is accepted only when the database can fill it: it has a
            // default, is nullable or is an identity column.
            if (column.Default.Type == default && !column.IsNullable && !column.Identity)
              throw new InvalidOperationException(string.Format("The database cannot use the default value of column {0}.{1}, because it has no default, or identity and is not nullable", Destination.Name, column.Name));
          }
          else
          {
            // isFirstColumn is true until the first column is written, so no comma is placed before it.
            if (!isFirstColumn)
            {
              selectSql.Append(", ");
              insertSql.Append(", ");
            }
            // Without joins an unassigned column is selected by its bare name; with joins it is
            // qualified with SourceTableTmpName, so it refers to the source table rather than a
            // joined one.
            if (!hasJoins)
            {
              if (assignedValue != null)
                selectSql.Append(assignedValue.ToSql(scripter)).Append(" AS ");
              selectSql.Append(scripter.quoteColumn(column.Name));
            }
            else if (assignedValue != null)
            {
              selectSql.Append(assignedValue.ToSql(scripter)).Append(" AS ");
              selectSql.Append(scripter.quoteColumn(column.Name));
            }
            else
              selectSql.Append(Yaql.column(column.Name, SourceTableTmpName).ToSql(scripter));
            insertSql.Append(scripter.quoteColumn(column.Name));
            isFirstColumn = false;
          }
        }
      }
      insertSql.Append(") ");
      insertSql.Append((object) selectSql);
      insertSql.Append(" FROM ").Append(scripter.quoteTable(SourceTableTmpName));
      if (hasJoins)
      {
        insertSql.Append(" ");
        foreach (YaqlJoin joinedTable in JoinedTables)
          insertSql.Append(joinedTable.toSql(scripter, null));
      }
      return insertSql;
    }

    public override IEnumerable<string> getSQL(
      CommandScripter scripter,
      SqlGenerationOptions options = null)
    {
      StringBuilder b = this.buildUpInsertSelectPart(scripter);
      if (Condition != null)
        b.Append(" WHERE ").Append(Condition.ToSql(scripter));
      b.AppendJoined(OrderBy, " ORDER BY ", ", ", e => e.ToSql(scripter));
      if (this.paging == CmdInsertSelect.PagingMethod.OffsetByPkValue)
        b.Append(((DialectScripter) scripter).scriptLimitClauseIfApplicable(BatchSize));
      yield return b.ToString();
    }

    /// <summary>
    /// Falls back to one unbatched statement when the chosen method cannot run: LinearOffsets needs
    /// the scripter to accept paging, given whether an order exists through OrderBy or a primary
    /// key, and OffsetByPkValue needs a primary key, otherwise a warning is raised. Setting paging
    /// to AllAtOnce also keeps getSQL from adding top and limit clauses.
    /// </summary>
    public override CommandExecutor CreateExecutor(PointDbmsBase point, ExecutionContext context)
    {
      switch (this.paging)
      {
        case CmdInsertSelect.PagingMethod.LinearOffsets:
          if (point.Scripter.supportsPaging((OrderBy != null && OrderBy.Any<YaqlScalar>() || Source.Indices.Any<TableIndex>(ix => ix.IsPrimaryKey))))
            return new CmdInsertSelect.LinearExecutor(point, this, context);
          break;
        case CmdInsertSelect.PagingMethod.OffsetByPkValue:
          if (Source.Indices.Any<TableIndex>(ix => ix.IsPrimaryKey))
            return new CmdInsertSelect.ByKeyValueExecutor(point, this, context);
          context.EventsObserver.Warning(new Exception("Warning: the table " + Source.Name + " has no primary key. Falling back to full table per query move data routine"));
          break;
      }
      this.paging = CmdInsertSelect.PagingMethod.AllAtOnce;
      return base.CreateExecutor(point, context);
    }

    public override CommandType CommandType
    {
      get => CommandType.Create | CommandType.Select | CommandType.Data;
    }

    public override string ToString()
    {
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.AppendFormat("Insert into `{0}` Select from `{1}` on condition {2}, set [", Destination.Name, Source.Name, Condition);
      bool isFirstAssignment = true;
      foreach (KeyValuePair<string, YaqlScalar> assignValue in AssignValues)
      {
        if (!isFirstAssignment)
          stringBuilder.Append(", ");
        else
          isFirstAssignment = false;
        stringBuilder.AppendFormat("`{0}` => {1}", assignValue.Key, assignValue.Value);
      }
      stringBuilder.Append("]");
      return stringBuilder.ToString();
    }

    public override string AffectedTable => Destination.Name;

    /// <summary>
    /// Walks the source in primary key order, each batch taking up to BatchSize rows after the
    /// largest key copied so far, so rows are found by key value instead of by offset.
    /// </summary>
    public class ByKeyValueExecutor : 
      DefaultExecutor<CmdInsertSelect>
    {
      private readonly TableIndex primaryKey;
      private readonly string[] columnNames;
      private readonly TableColumn[] pkColumns;
      private readonly YaqlScalar[] orderBy;
      private object[] lastRowPK;
      private int lastSelectRc;

      public ByKeyValueExecutor(PointDbmsBase point, CmdInsertSelect command, ExecutionContext context)
        : base(point, command, context)
      {
        this.primaryKey = this.cmdBase.Source.GetPrimaryKey();
        if (this.primaryKey == null)
          throw new InvalidOperationException("Table " + this.cmdBase.Source.Name + " has no primary key, so movedata by PK value cannot be performed");
        this.orderBy = this.primaryKey.Columns.Select<TableIndexOnColumn, YaqlColumn>(c => new YaqlColumn(c.Name, this.cmdBase.SourceTableTmpName)).ToArray<YaqlColumn>();
        this.columnNames = this.primaryKey.Columns.Select<TableIndexOnColumn, string>(c => c.Name).ToArray<string>();
        this.pkColumns = this.columnNames.Select<string, TableColumn>(cn => this.cmdBase.Source.getColumnByName(cn)).ToArray<TableColumn>();
      }

      protected void buildUpWhere(StringBuilder sbQuery)
      {
        // The first batch has no last key, so only Condition applies; later the text is WHERE
        // (condition) AND (key restriction), or WHERE (key restriction) when there is no
        // condition.
        bool hasWhere = this.cmdBase.Condition != null || this.lastRowPK != null;
        if (hasWhere)
          sbQuery.Append(" WHERE (");
        if (this.cmdBase.Condition != null)
          sbQuery.Append(this.cmdBase.Condition.ToSql(this.point.Scripter));
        if (this.cmdBase.Condition != null && this.lastRowPK != null)
          sbQuery.Append(") AND (");
        if (this.lastRowPK != null)
          sbQuery.Append(this.getPkRestriction(this.columnNames, this.lastRowPK).ToSql(this.point.Scripter));
        if (!hasWhere)
          return;
        sbQuery.Append(")");
      }

      protected override IEnumerable<string> getNextQuery(IDbCommand dbCmd)
      {
        // The do-while yields at least one statement; each later one is rebuilt with the lastRowPK
        // found after the previous statement ran, so every yielded statement must be executed
        // before the next is requested.
        do
        {
          StringBuilder b = this.cmdBase.buildUpInsertSelectPart(this.point.Scripter);
          this.buildUpWhere(b);
          b.AppendJoined(this.orderBy, " ORDER BY ", ", ", e => e.ToSql(this.point.Scripter));
          b.Append(this.point.Scripter.scriptLimitClauseIfApplicable(this.cmdBase.BatchSize));
          yield return b.ToString();
        }
        while (this.lastSelectRc >= this.cmdBase.BatchSize);
      }

      /// <summary>
      /// Builds a lexicographic key-greater-than test as an OR over key positions, seeded with
      /// false and true terms. For key (A, B) and values (1, 5) it means (A &gt; 1) OR (A = 1 AND B
      /// &gt; 5). Column names are unqualified.
      /// </summary>
      protected YaqlCondition getPkRestriction(string[] columnNames, object[] values)
      {
        int length = columnNames.Length;
        YaqlCondition pkRestriction = Yaql.falseCondition;
        for (int keyPart = 0; keyPart < length; ++keyPart)
        {
          YaqlCondition earlierPartsEqual = Yaql.trueCondition;
          for (int earlierPart = 0; earlierPart < keyPart; ++earlierPart)
            earlierPartsEqual = Yaql.and(earlierPartsEqual, Yaql.eq<object>(Yaql.column(columnNames[earlierPart], null), values[earlierPart]));
          YaqlCondition right = Yaql.and(earlierPartsEqual, Yaql.gt<object>(Yaql.column(columnNames[keyPart], null), values[keyPart]));
          pkRestriction = Yaql.or(pkRestriction, right);
        }
        return pkRestriction;
      }

      protected override int executeDbCommand(IDbCommand cmd, out double secondsSpent)
      {
        string queryText = cmd.CommandText;
        this.lastSelectRc = base.executeDbCommand(cmd, out secondsSpent);
        // A full batch means rows may remain, so the largest key among the rows just taken is read
        // back. The key query reuses the insert text from its FROM onward, so the inner select
        // sees the same filtered, ordered and capped rows, and the outer select keeps the first
        // row by key columns descending, e.g. ORDER BY 1 DESC, 2 DESC for a two-column key.
        if (this.lastSelectRc >= this.cmdBase.BatchSize)
        {
          StringBuilder lastKeySql = new StringBuilder("SELECT ");
          lastKeySql.Append(this.point.Scripter.scriptTopClauseIfApplicable(1));
          lastKeySql.AppendJoinedByComma<string>(this.columnNames, new Func<string, string>(this.point.Scripter.quoteColumn));
          lastKeySql.Append(" FROM (SELECT ");
          lastKeySql.Append(this.point.Scripter.scriptTopClauseIfApplicable(this.cmdBase.BatchSize));
          lastKeySql.AppendJoinedByComma<string>(this.columnNames, new Func<string, string>(this.point.Scripter.quoteColumn));
          int fromPosition = queryText.IndexOf(" FROM " + this.point.Scripter.quoteTable(this.cmdBase.SourceTableTmpName));
          lastKeySql.Append(queryText.Substring(fromPosition)).Append(") Source ORDER BY ");
          lastKeySql.AppendJoinedByComma(Enumerable.Range(1, this.columnNames.Length), t => t.ToString() + " DESC");
          lastKeySql.Append(this.point.Scripter.scriptLimitClauseIfApplicable(1));
          this.lastRowPK = this.selectSignleRow(cmd, lastKeySql.ToString(), this.pkColumns);
          if (this.cmdBase.JoinedTables != null)
            throw new NotImplementedException();
        }
        // cmd was handed to selectSignleRow with the key query, so the insert text is put back
        // before returning the insert's row count.
        cmd.CommandText = queryText;
        return this.lastSelectRc;
      }
    }

    /// <summary>
    /// Pages through the source with offsets: batch n skips n * BatchSize rows, e.g. BatchSize 1000
    /// and page 2 give offset 2000, until a batch returns fewer than BatchSize rows.
    /// </summary>
    public class LinearExecutor : 
      DefaultExecutor<CmdInsertSelect>
    {
      private int lastSelectRc;
      private int page;
      private IEnumerable<YaqlScalar> orderBy;

      public LinearExecutor(PointDbmsBase point, CmdInsertSelect command, ExecutionContext context)
        : base(point, command, context)
      {
        this.lastSelectRc = this.cmdBase.BatchSize;
        this.orderBy = this.cmdBase.OrderBy;
        // When the scripter needs an explicit ORDER BY for paging and none was given, the
        // unqualified primary key columns are used; without a primary key the executor cannot be
        // built.
        if (!point.Scripter.pagingNeedsExplicitOrderBy())
          return;
        if (this.orderBy == null || !this.orderBy.Any<YaqlScalar>())
        {
          TableIndex primaryKey = this.cmdBase.Source.GetPrimaryKey();
          if (primaryKey == null)
            throw new InvalidOperationException(string.Format("Table {0} has no primary key, movedata in linear batches can not work for it", this.cmdBase.Source.Name));
          this.orderBy = primaryKey.Columns.Select<TableIndexOnColumn, YaqlColumn>(c => new YaqlColumn(c.Name, null));
        }
      }

      protected override IEnumerable<string> getNextQuery(IDbCommand dbCmd)
      {
        do
        {
          StringBuilder b = this.cmdBase.buildUpInsertSelectPart(this.point.Scripter);
          if (this.cmdBase.Condition != null)
            b.Append(" WHERE ").Append(this.cmdBase.Condition.ToSql(this.point.Scripter));
          b.AppendJoined(this.orderBy, " ORDER BY ", ", ", e => e.ToSql(this.point.Scripter));
          b.Append(this.point.Scripter.getPagingClause(this.cmdBase.BatchSize, this.page * this.cmdBase.BatchSize));
          yield return b.ToString();
          // page advances only when the next statement is requested, that is after the previous
          // one has run.
          ++this.page;
        }
        while (this.lastSelectRc >= this.cmdBase.BatchSize);
      }

      protected override int executeDbCommand(IDbCommand cmd, out double secondsSpent)
      {
        return this.lastSelectRc = base.executeDbCommand(cmd, out secondsSpent);
      }
    }

    /// <summary>
    /// AllAtOnce is the zero value, so a command whose paging is never set runs as one statement;
    /// SomeKey is another name for OffsetByPkValue.
    /// </summary>
    public enum PagingMethod
    {
      AllAtOnce,
      LinearOffsets,
      OffsetByPkValue,
      SomeKey = OffsetByPkValue,
    }
  }
}
