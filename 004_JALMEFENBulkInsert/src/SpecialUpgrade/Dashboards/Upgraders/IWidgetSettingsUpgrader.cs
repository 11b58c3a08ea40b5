namespace JALMEFEN.BulkInsert.SpecialUpgrade.Dashboards.Upgraders
{
    /// <summary>
    /// A step that upgrades the settings XML of a dashboard widget in place; settings of another
    /// kind of widget are left as they are.
    /// </summary>
    public interface IWidgetSettingsUpgrader : IUpgrader
    {
    }
}
