/*
 * Checks rows against a fixed table header without storing them. SetIncomingDataColumns compares
 * the incoming columns with the header position by position. WriteRows then walks every cell,
 * matching cell i to header column i. Nulls, over-long binary or text, and non-numeric strings
 * bound for integer columns are recorded in the ValidationReport exposed as Report. ReadRows
 * always throws.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.QueryObjectModel;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Points.DataValidator
{
  public class ValidatorTableAdapter : ITableAdapter
  {
    private TableHeader header;

    public bool AppendMode { get; set; }
    public TableHeader Header { get { return header; } }
    public string TableName { get { return header.Name; } }
    public bool UseNativeImport { get; set; }
    public ValidationReport Report { get; private set; }

    public ValidatorTableAdapter(TableHeader th)
    {
      header = th;
      Report = new ValidationReport();
    }

    /// <summary>We do not provide any data.</summary>
    public IEnumerable<object[]> ReadRows(YaqlCondition restriction, Dictionary<string, object> requiredValues = null, IEnumerable<YaqlScalar> projection = null)
    {
      throw new System.InvalidOperationException("Validator Table adapter does not provide rows, it can only consume data");
    }

    public void SetIncomingDataColumns(List<TableColumn> columns)
    {
      for (int i = 0; i < columns.Count; i++)
      {
        // Columns are compared with TableColumn.Equals; the first mismatch throws, naming both
        // columns and the position.
        if (columns[i].Equals(Header.Columns[i]))
        {
          continue;
        }

        throw new System.InvalidOperationException("Columns '" + columns[i].Name + "' '" + Header.Columns[i].Name + "' do not match for table " + TableName + " at position " + i);
      }
    }

    public int WriteRows(IEnumerable<object[]> rows, bool exclusiveWrite = false, System.Action<int> transferObserver = null)
    {
      int iRow = 0;

      foreach (var r in rows)
      {
        checkSingleRow(r, iRow);

        iRow++;
      }

      // Every enumerated row is counted, including rows with problems, because problems are
      // recorded and never stop the write.
      return iRow;
    }

    private void checkSingleRow(object[] r, int iRow)
    {
      for (int i = 0; i < r.Length; i++)
      {
        object value = r[i];
        var col = header.Columns[i];

        checkSingleCell(value, col, iRow);
      }
    }

    /// <returns>true if okay, false if lost</returns>
    private bool checkSingleCell(object value, TableColumn col, int iRow)
    {
      if (value == null)
      {
        // A null is accepted when the column is nullable or has a default. Otherwise it is
        // reported and the result is false.
        return col.IsNullable || col.Default.Type != DefaultValueType.None || Report.onProblemFound(ValiadtionIssueType.NullInsertedIntoNotDefaultNotNullColumn, col, iRow);
      }

      if (col.Type == System.Data.SqlDbType.Binary || col.Type == System.Data.SqlDbType.VarBinary)
      {
        // A Size of -1 means no limit; with Size 16, a 20-byte array is reported as truncated.
        if (((byte[])value).Length > col.Size && col.Size != -1)
        {
          return Report.onProblemFound(ValiadtionIssueType.DataWouldBeTruncated, col, iRow);
        }
      }

      if (col.Type == System.Data.SqlDbType.Char || col.Type == System.Data.SqlDbType.NChar || col.Type == System.Data.SqlDbType.VarChar || col.Type == System.Data.SqlDbType.NVarChar)
      {
        // Length is counted in chars, so for VarChar(10) the 12-char string 'abcdefghijkl' is
        // reported as truncated.
        if (((string)value).Length > col.Size && col.Size != -1)
        {
          return Report.onProblemFound(ValiadtionIssueType.DataWouldBeTruncated, col, iRow);
        }
      }

      if (col.Type == System.Data.SqlDbType.Int || col.Type == System.Data.SqlDbType.BigInt || col.Type == System.Data.SqlDbType.SmallInt || col.Type == System.Data.SqlDbType.TinyInt)
      {
        // Only string values are checked: '42' parses as a long and passes, while '4x2' is
        // reported as an invalid type.
        if (value.GetType() == typeof(string))
        {
          long p;

          if (!long.TryParse((string)value, out p))
          {
            return Report.onProblemFound(ValiadtionIssueType.InvalidDataType, col, iRow);
          }
        }
      }

      return true;
    }
  }
}
