/*
 * Builds a single INSERT statement for one target table, whose rows come either from literal
 * values given column by column or from a table expression in Source. Callers add columns and
 * first-row values together, may append further rows, and all rows are rendered as one multi-row
 * VALUES list. For PostgreSQL only, constants in a source query can be retyped to the target
 * columns before scripting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Commands.Data
{
  public class CmdInsert : CommandBase
  {
    public readonly YaqlSchemaTable Table;
    public YaqlTable Source;
    public List<YaqlColumn> Columns = new List<YaqlColumn>();
    public readonly List<YaqlScalar> FirstRow = new List<YaqlScalar>();
    private readonly List<YaqlScalar[]> NextRows = new List<YaqlScalar[]>();

    public CmdInsert(YaqlSchemaTable table) => Table = table;

    public override IEnumerable<string> getSQL(
      CommandScripter sql,
      SqlGenerationOptions options = null)
    {
      // The column list is written only when Columns has entries, and any first-row value makes
      // VALUES win over Source, so Source is scripted only when FirstRow is empty.
      StringBuilder b = new StringBuilder("INSERT INTO ");
      b.Append(Table.ToSql(sql));
      if (Columns.Any())
      {
        b.Append(" (");
        b.AppendJoinedByComma(Columns, c => c.ToSql(sql, options));
        b.Append(") ");
      }
      if (FirstRow.Any())
      {
        b.Append("VALUES (");
        b.AppendJoinedByComma(FirstRow, r => r.ToSql(sql, options));
        b.Append(")");
        foreach (YaqlScalar[] nextRow in NextRows)
        {
          b.Append(", (");
          b.AppendJoinedByComma(nextRow, r => r.ToSql(sql, options));
          b.Append(")");
        }
      }
      else
        b.Append(Source.ToSql(sql, options));
      yield return b.ToString();
    }

    public override CommandType CommandType
    {
      get => CommandType.Create | CommandType.Data;
    }

    public override string ToString() => $"Insert into {Table?.ToString()}";

    public override string ToStringDetailed
    {
      get
      {
        return $"Insert into {Table} data from {(FirstRow.Any() ? string.Join(", ", FirstRow.Select(y => y.ToSql(PointMsSqlServer.GenericScripter))) : Source.ToString())}";
      }
    }

    /// <summary>
    /// Keeps Columns and FirstRow aligned by position; a value that is not already a YaqlScalar is
    /// wrapped as a Variant-typed YaqlConstant&lt;T&gt;, e.g. 5 becomes a YaqlConstant&lt;int&gt;.
    /// Returns this for chaining.
    /// </summary>
    public CmdInsert AddColumnWithValue<T>(YaqlColumn col, T value)
    {
      Columns.Add(col);
      FirstRow.Add(value is YaqlScalar ? value as YaqlScalar : new YaqlConstant<T>(value, SqlDbType.Variant));
      return this;
    }

    /// <summary>
    /// The array's length is fixed at FirstRow.Count when this is called and it is stored by
    /// reference, so the caller fills it afterwards, and columns added later have no slot in it.
    /// </summary>
    public YaqlScalar[] AddOtherRow()
    {
      YaqlScalar[] row = new YaqlScalar[FirstRow.Count];
      NextRows.Add(row);
      return row;
    }

    public override void ValidateTableNames(IDataSchema schema)
    {
      Table.ValidateTableName(schema, true);
      if (Source == null)
        return;
      Source.ValidateTableName(schema, isResultTable: false);
    }

    /// <summary>
    /// Insert column i is paired with select column i of a YaqlTableQuery source; where that select
    /// column is a constant, it is replaced by a copy converted to the target column's type, found
    /// by case-insensitive name, keeping its alias. Constants whose column is not found are left as
    /// they are.
    /// </summary>
    public override void EnsureScalarTypes(IDataSchema schema, DbmsPlatform pointPlatform)
    {
      if (pointPlatform != DbmsPlatform.PostgreSql)
        return;
      Source?.EnsureScalarTypes(schema, pointPlatform);
      if (!(Source is YaqlTableQuery source))
        return;
      for (int index = 0; index < Columns.Count; ++index)
      {
        YaqlScalarAlilased column = source.Columns[index];
        if (column == null || !(column.Scalar is YaqlConstant yaqlConstant))
          continue;
        TableHeader table = schema.GetTable(Table.Name);
        SqlDbType? type = table?.Columns.FirstOrDefault(c => c.Name.Equals(Columns[index].Name, StringComparison.OrdinalIgnoreCase))?.Type;
        if (type.HasValue)
          source.Columns[index] = new YaqlScalarAlilased(yaqlConstant.EnsureScalarTypes(null, type.Value, pointPlatform), column.Alias);
      }
    }

    public override string AffectedTable => Table.Name;
  }
}
