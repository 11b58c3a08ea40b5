namespace JALMEFEN.WebConfig.Migration.Code
{
    /// <summary>
    /// Result of a Web.config migration run.
    /// </summary>
    public enum MigrationStatus
    {
        NotRequired,
        Success,
        Failed
    }
}
