using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.DbmsBase
{
	/// <summary>
	/// Base for reading data about partitions.
	/// </summary>
	public abstract class PartitionReaderBase
	{
		/// <summary>
		/// The query to read data about partitions.<br/>
		/// Should return an IDataReader of the following columns:<br/>
		/// Column 0 - the table name, string
		/// Column 1 - the partition type, string
		/// Rows must be ordered by the table name, otherwise the list won't be grouped correctly by tables.
		/// </summary>
		protected abstract String Query { get; }

		/// <summary>
		/// The query to read data about partitions of a specific table.
		/// Must be a formattable string where {0} means the table name.<br/>
		/// Should return an IDataReader where column 1 is the partition type, string.
		/// </summary>
		protected abstract String QueryForTable { get; }

		/// <summary>
		/// Read the table name from the reader.
		/// </summary>
		private String ReadTableName(IDataReader dr)
		{
			// Interning makes equal names share one instance, which keeps memory down across many
			// partitions of the same table.
			return dr.GetString(0).Intern();
		}

		/// <summary>
		/// Read the data about the table partition.
		/// </summary>
		private TablePartition ReadPartition(IDataReader dr)
		{
			String partitionType = dr.GetString(1);

			return new TablePartition(partitionType);
		}

		/// <summary>
		/// Load all the tables and their partitions using the given scripter.
		/// </summary>
		public IDictionary<String, List<TablePartition>> Load(Func<DbAdapterBase> adapterSupplier, SqlScripterBase scripter)
		{
			// Keys are matched ignoring case, so names differing only in case collide on Add.
			Dictionary<String, List<TablePartition>> partitionsByTable = new Dictionary<String, List<TablePartition>>(StringComparer.OrdinalIgnoreCase);

			using (DbAdapterBase db = adapterSupplier.Invoke())
			using (IDbCommand cmd = db.createCommand())
			{
				cmd.CommandText = Query;
				cmd.CommandTimeout = 30;

				using (IDataReader dr = cmd.ExecuteReader())
				{
					String tableNamePrev = null;
					// Start list is replaced before the first Add, since tableNamePrev starts as
					// null and the first name read differs from it.
					List<TablePartition> partitions = new List<TablePartition>();

					while (dr.Read())
					{
						String tableName = ReadTableName(dr);
						// Grouping only looks at the previous row, so rows must arrive sorted by
						// table name; if a table reappears after another one, Add throws because
						// the key already exists.
						if (tableName != tableNamePrev)
						{
							partitions = new List<TablePartition>();
							partitionsByTable.Add(tableName, partitions);
							tableNamePrev = tableName;
						}

						partitions.Add(ReadPartition(dr));
					}
				}
			}

			// Tables without partition rows are absent, and an empty result yields an empty
			// dictionary.
			return partitionsByTable;
		}

		/// <summary>
		/// Load the partitions of the given table.
		/// </summary>
		public List<TablePartition> LoadForTable(Func<DbAdapterBase> adapterSupplier, String tableName, SqlScripterBase scripter)
		{
			List<TablePartition> partitions = new List<TablePartition>();

			using (DbAdapterBase db = adapterSupplier.Invoke())
			using (IDbCommand cmd = db.createCommand())
			{
				// Single quotes are doubled so the name stays inside a quoted SQL literal; a null
				// name formats as empty text.
				cmd.CommandText = String.Format(QueryForTable, tableName?.Replace("'", "''"));
				cmd.CommandTimeout = 30;

				using (IDataReader dr = cmd.ExecuteReader())
				{
					while (dr.Read())
					{
						partitions.Add(ReadPartition(dr));
					}
				}
			}

			return partitions;
		}
	}
}
