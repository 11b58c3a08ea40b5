namespace JALMEFEN.BulkInsert.SpecialUpgrade.Dashboards.Upgraders
{
    /// <summary>
    /// A dated step of an upgrade; steps of the same date run by OrderNumber.
    /// </summary>
    public interface IUpgrader
    {
    }
}
