/*
 * Reads every trigger in the current schema from information_schema.triggers, ordered by table,
 * into Trigger objects that carry the name, event, table and action statement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.PgSql.SchemaReader
{
	public static class TriggerReader
	{
		private const string Query = "SELECT event_object_table, trigger_name, action_timing, event_manipulation, action_statement"
			+ " FROM information_schema.triggers "
			+ " WHERE event_object_schema = current_schema() ORDER BY event_object_table";

		static string GetTableName(IDataReader dr)
		{
			return dr.GetString(0);
		}


		public static List<Trigger> Load(Func<DbAdapterBase> adapterSupplier)
		{
			var result = new List<Trigger>();

			using (var adapter = adapterSupplier())
			using (var dbCommand = adapter.createCommand())
			{
				dbCommand.CommandTimeout = PgSqlSchemaReader.SchemaReaderTimeout;
				dbCommand.CommandText = Query;
				using (var dr = dbCommand.ExecuteReader())
				{
					while (dr.Read())
					{
						// The event name is parsed to TriggeringAction without regard to case. Any
						// event that fails to parse throws, and the whole load fails.
						if (Enum.TryParse<TriggeringAction>(dr.GetString(3), true, out var triggeredAction))
						{
							result.Add(new Trigger(dr.GetString(1), SqlDialect.PgSql, triggeredAction, GetTableName(dr), dr.GetString(4)));
						}
						else
						{
							throw new InvalidOperationException("Pgsql return trigger with unknown event type");
						}
					}
				}
			}

			return result;
		}
	}
}
