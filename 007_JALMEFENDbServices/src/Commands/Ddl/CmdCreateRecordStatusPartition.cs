/*
 * Describes creating record-status partitions for one table; the scripter reads the table and
 * whether a partition schema must also be created.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdCreateRecordStatusPartition : CommandBase
	{
		internal readonly bool CreatePartitionSchema;
		internal readonly TableHeader Table;

		public override CommandType CommandType { get; } = CommandType.Create | CommandType.Partitions;

		public CmdCreateRecordStatusPartition(TableHeader affectedTable, bool createPartitionSchema)
		{
			CreatePartitionSchema = createPartitionSchema;
			Table = affectedTable;
		}
		/// <summary>
		/// Gives null when no table was given, instead of throwing.
		/// </summary>
		public override string AffectedTable => Table?.Name;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			return adapter.Script(this);
		}
	}
}
