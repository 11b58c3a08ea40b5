namespace JALMEFEN.DbServices.Model.ImportExport.Upgrade
{
    /// <summary>
    /// One step that upgrades the exported XML of an entity. XmlUpgradeHelper finds every
    /// implementation in the loaded assemblies and creates it through its parameterless constructor.
    /// </summary>
    public interface XmlEntityUpgrader
    {
        /// <summary>
        /// The root table of the templates whose data this step upgrades.
        /// </summary>
        string EntityNameToUpgrade { get; }

        /// <summary>
        /// The step runs on data whose relations version is lower than this number (yyyymmdd).
        /// </summary>
        int MaxVersionToUpgradeFrom { get; }

        /// <summary>
        /// Orders the steps that share a MaxVersionToUpgradeFrom.
        /// </summary>
        int OrderNumber { get; }

        /// <summary>
        /// Returns true when the step changed the entity; only then are its data, template and
        /// layout kept.
        /// </summary>
        bool Upgrade(XmlEntityBeingUpgraded entity);
    }
}
