using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MsSql.NativeMetadata
{
	/// <summary>
	/// Lists the partitions of the tables of one schema that are stored on a partition scheme,
	/// ordered by table. A partition is named after its scheme and number, e.g.
	/// DatabaseRecordStatusPartition_1, so SqlScripterBase.hasInvalidPartitions recognises the
	/// ones MsSqlScripter creates.
	/// </summary>
	public sealed class PartitionReader : PartitionReaderBase
	{
		/// <summary>
		/// The heap or clustered index (index_id 0 or 1) is the table's data.
		/// </summary>
		private const string SelectList = "SELECT o.name, ps.name + N'_' + CAST(p.partition_number AS nvarchar(10)) " +
			"FROM sys.partitions p " +
			"INNER JOIN sys.objects o ON o.object_id = p.object_id " +
			"INNER JOIN sys.indexes i ON i.object_id = p.object_id AND i.index_id = p.index_id " +
			"INNER JOIN sys.partition_schemes ps ON ps.data_space_id = i.data_space_id " +
			"WHERE o.type = 'U' AND p.index_id IN (0, 1) AND SCHEMA_NAME(o.schema_id) = N'{0}'";

		private readonly string schemaName;

		/// <summary>
		/// The base class runs the queries without parameters, so the schema name is put into
		/// them as a literal, with its quotes doubled.
		/// </summary>
		public PartitionReader(string schemaName)
		{
			this.schemaName = schemaName.Replace("'", "''");
		}

		protected override string Query => string.Format(SelectList, schemaName) + " ORDER BY o.name, p.partition_number";

		/// <summary>
		/// The base class fills {0} with the table name, quotes doubled.
		/// </summary>
		protected override string QueryForTable => string.Format(SelectList, schemaName).Replace("{", "{{").Replace("}", "}}") + " AND o.name = N'{0}' ORDER BY o.name, p.partition_number";
	}
}
