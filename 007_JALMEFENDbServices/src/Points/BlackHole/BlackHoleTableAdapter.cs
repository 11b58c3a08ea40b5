/*
 * Accepts table data and throws it away: reads yield no rows and writes report zero rows. The
 * header is the one set through the protected setter, or else one built from the first column list
 * passed to SetIncomingDataColumns.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.QueryObjectModel;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Points.BlackHole
{
  public class BlackHoleTableAdapter : ITableAdapter
  {
    public bool UseNativeImport { get; set; }

    public BlackHoleTableAdapter(string s)
    {
      tableName = s;
    }

    public IEnumerable<object[]> ReadRows(YaqlCondition restriction, Dictionary<string, object> requiredValues = null, IEnumerable<YaqlScalar> projection = null)
    {
      // Yields an empty sequence, so callers that enumerate get no rows rather than null.
      yield break;
    }

    public int WriteRows(IEnumerable<object[]> rows, bool exclusiveWrite = false, System.Action<int> transferObserver = null)
    {
      return 0;
    }

    private string tableName;
    private TableHeader _header;

    public string TableName { get { return tableName; } }
    public bool AppendMode { get; set; }

    /// <summary>
    /// A header set through the protected setter takes precedence. Until then the imposed header is
    /// used, which is null until SetIncomingDataColumns runs.
    /// </summary>
    public TableHeader Header { get { return _header ?? ImposedHeader; } protected set { _header = value; } }
    public TableHeader ImposedHeader;

    public void SetIncomingDataColumns(List<TableColumn> columns)
    {
      // Only the first call builds the header; column lists passed in later calls are ignored.
      if (ImposedHeader == null)
      {
        ImposedHeader = new TableHeader("TableFromColumns", false);
        ImposedHeader.Columns.AddRange(columns);
      }
    }
  }
}
