namespace JALMEFEN.BulkInsert.Installer
{
    /// <summary>
    /// How a database script request is run; read by name from the installer's XML.
    /// </summary>
    public enum ExecutionMethod
    {
        NativeSql,
        VirtualSql,
        SchemaFirst,
        SchemaLast,
        GenerateDateInfo,
        InitializeDistributedCache,
        InitializePartitions
    }
}
