using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Points.DataValidator
{
  /// <summary>
  /// One problem found in the consumed data: the row, the column and what is wrong with the value.
  /// </summary>
  public class ValidationProblem
  {
    /// <summary>
    /// Zero-based number of the row within the rows written to the table.
    /// </summary>
    public int iRow;

    public TableColumn relatedColumn;

    public ValiadtionIssueType Type;

    /// <summary>
    /// The column size, i.e. the limit the value was checked against.
    /// </summary>
    public int iParam;
  }
}
