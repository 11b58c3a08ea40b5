/*
 * Carries rows bound for one table, together with that table's columns and primary key, and leaves
 * producing the SQL to the scripter passed to getSQL.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JALMEFEN.DbServices.Commands.Data
{
  public class CmdInsertBatch : CommandBase
  {
    public readonly TableIndex PrimaryKey;
    public readonly string TableName;
    public readonly List<TableColumn> Columns;
    public bool SkipDuplicates;
    public bool SkipIdentityColumns;

    public override IEnumerable<string> getSQL(
      CommandScripter scripter,
      SqlGenerationOptions options = null)
    {
      return scripter.Script(this);
    }

    public override CommandType CommandType => CommandType.Create | CommandType.Data;

    public readonly List<object[]> Accumulator = new List<object[]>();
    public readonly List<byte[]> parameters = new List<byte[]>();

    /// <summary>
    /// A rows list passed in replaces the empty Accumulator and is held by reference, not copied.
    /// </summary>
    public CmdInsertBatch(TableHeader header, List<object[]> rows = null)
    {
      TableName = header.Name;
      Columns = header.Columns;
      PrimaryKey = header.GetPrimaryKey();
      if (rows == null)
        return;
      Accumulator = rows;
    }

    /// <summary>
    /// Unlike the header constructor, this one leaves PrimaryKey null.
    /// </summary>
    public CmdInsertBatch(string tableName, List<TableColumn> columns, List<object[]> rows = null)
    {
      TableName = tableName;
      Columns = columns;
      if (rows == null)
        return;
      Accumulator = rows;
    }

    public override string ToString() => $"Insert rows into table {TableName}";

    /// <summary>
    /// Sums the lengths of all byte arrays in parameters; 0 when the list is empty.
    /// </summary>
    public int binaryDataLength
    {
      get => parameters.Aggregate(0, (s, p) => s + p.Length);
    }

    public override string AffectedTable => TableName;
  }
}
