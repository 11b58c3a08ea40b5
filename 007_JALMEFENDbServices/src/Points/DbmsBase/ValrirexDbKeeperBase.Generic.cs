/*
 * Binds the keeper to a concrete destination type and builds the partition script. It clears the
 * schema reader's cache, walks every table the destination schema lists, and emits one
 * DatabaseRecordStatus partition command for each table that reports that column.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Commands;


namespace JALMEFEN.DbServices.Points.DbmsBase
{
    public abstract class ValrirexDbKeeperBase<T> : ValrirexDbKeeperBase where T : PointDbmsBase
    {
        /// <summary>
        /// The same object as the base Destination, typed as T; this field hides the base field.
        /// </summary>
        public readonly T Destination;

        protected ValrirexDbKeeperBase(T destination)
            : base(destination)
        {
            this.Destination = destination;
        }

        public override List<CommandBase> getGeneratePartitionScript()
        {
            List<CommandBase> commands = new List<CommandBase>();
            Destination.SchemaReader.ClearCache();
            foreach (var table in Destination.Schema.GetTableNames().Select(m => Destination.Schema.GetTable(m)))
            {
                if (table.HasDatabaseRecordStatus())
                {
                    commands.Add(GenerateDatabaseRecordStatusPartition(table));
                }
            }
            return commands;
        }
    }
}
