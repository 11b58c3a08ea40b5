namespace JALMEFEN.DbServices.Points.DataValidator
{
  /// <summary>
  /// Kinds of problems the validator reports.
  /// </summary>
  public enum ValiadtionIssueType
  {
    NullInsertedIntoNotDefaultNotNullColumn,
    DataWouldBeTruncated,
    InvalidDataType,
  }
}
