namespace JALMEFEN.BulkInsert.SpecialUpgrade.Dashboards.Upgraders
{
    /// <summary>
    /// A dated step of an upgrade; steps of the same date run by OrderNumber.
    /// </summary>
    public interface IUpgrader
    {
        /// <summary>
        /// The date of the step (yyyymmdd).
        /// </summary>
        int UpgradeVersion { get; }

        int OrderNumber { get; }
    }
}
