using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MsSql.NativeMetadata
{
	/// <summary>
	/// Reads the stored procedures and functions of one schema with their CREATE text.
	/// </summary>
	internal static class RoutinesReader
	{
		/// <summary>
		/// P is a procedure; FN, IF and TF are scalar, inline and table-valued functions. The
		/// definition is NULL for encrypted routines.
		/// </summary>
		private const string Query = "SELECT o.name, o.type, m.definition " +
			"FROM sys.objects o " +
			"LEFT JOIN sys.sql_modules m ON m.object_id = o.object_id " +
			"WHERE o.type IN ('P', 'FN', 'IF', 'TF') AND o.is_ms_shipped = 0 AND o.schema_id = SCHEMA_ID(@schema) " +
			"ORDER BY o.name";

		private static NonTableEntity Read(IDataReader dr)
		{
			string name = dr.GetString(0);
			string definition = dr.IsDBNull(2) ? null : dr.GetString(2);
			// sys.objects.type is char(2), so a procedure reads as "P ".
			if (dr.GetString(1).Trim() == "P")
				return NonTableEntity.storedProc(name, SqlDialect.MicrosoftSqlServer, definition);
			return NonTableEntity.function(name, SqlDialect.MicrosoftSqlServer, definition);
		}

		public static IEnumerable<NonTableEntity> GetRoutines(Func<DbAdapterBase> adapterSupplier, string schemaName)
		{
			List<NonTableEntity> result = new List<NonTableEntity>();
			using (DbAdapterBase adapter = adapterSupplier())
			using (IDbCommand cmd = adapter.createCommand())
			{
				cmd.CommandTimeout = MsSqlSchemaReader.SchemaReaderTimeout;
				cmd.CommandText = Query;
				adapter.AddParameter(cmd, "@schema", schemaName);
				using (IDataReader dr = cmd.ExecuteReader())
				{
					while (dr.Read())
						result.Add(Read(dr));
				}
			}
			return result;
		}
	}
}
