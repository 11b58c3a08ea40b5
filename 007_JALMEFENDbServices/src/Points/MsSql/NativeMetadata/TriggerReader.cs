using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MsSql.NativeMetadata
{
	/// <summary>
	/// Reads the DML triggers on the tables of one schema, one Trigger per trigger with its full
	/// CREATE TRIGGER text as the declaration.
	/// </summary>
	public static class TriggerReader
	{
		/// <summary>
		/// A trigger that fires on several statements is reported once, with DELETE taking
		/// precedence over UPDATE and UPDATE over INSERT. The definition is NULL for encrypted
		/// triggers.
		/// </summary>
		private const string Query = "SELECT o.name, tr.name, " +
			"CASE WHEN OBJECTPROPERTY(tr.object_id, 'ExecIsDeleteTrigger') = 1 THEN 'Delete' " +
			"WHEN OBJECTPROPERTY(tr.object_id, 'ExecIsUpdateTrigger') = 1 THEN 'Update' ELSE 'Insert' END, " +
			"m.definition " +
			"FROM sys.triggers tr " +
			"INNER JOIN sys.objects o ON o.object_id = tr.parent_id " +
			"LEFT JOIN sys.sql_modules m ON m.object_id = tr.object_id " +
			"WHERE tr.parent_class = 1 AND tr.is_ms_shipped = 0 AND o.type = 'U' AND o.schema_id = SCHEMA_ID(@schema) " +
			"ORDER BY o.name, tr.name";

		private static string GetTableName(IDataReader dr)
		{
			return dr.GetString(0);
		}

		public static List<Trigger> Load(Func<DbAdapterBase> adapterSupplier, string schemaName)
		{
			List<Trigger> result = new List<Trigger>();
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand cmd = adapter.createCommand())
			{
				cmd.CommandTimeout = MsSqlSchemaReader.SchemaReaderTimeout;
				cmd.CommandText = Query;
				adapter.AddParameter(cmd, "@schema", schemaName);
				using (IDataReader dr = cmd.ExecuteReader())
				{
					while (dr.Read())
					{
						TriggeringAction triggeredBy = (TriggeringAction)Enum.Parse(typeof(TriggeringAction), dr.GetString(2));
						string definition = dr.IsDBNull(3) ? string.Empty : dr.GetString(3);
						result.Add(new Trigger(dr.GetString(1), SqlDialect.MicrosoftSqlServer, triggeredBy, GetTableName(dr), definition));
					}
				}
			}
			return result;
		}
	}
}
