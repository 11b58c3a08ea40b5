/*
 * Lists the functions and procedures of the current schema from information_schema.routines and
 * wraps each row as a PgSql NonTableEntity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.PgSql.SchemaReader
{
	internal static class PgSqlRoutinesReader
	{
		private const string TheQuery = "SELECT ROUTINE_NAME, ROUTINE_TYPE, ROUTINE_DEFINITION "
					+ "FROM INFORMATION_SCHEMA.ROUTINES "
					+ "WHERE ROUTINE_TYPE IS NOT NULL AND ROUTINE_SCHEMA=current_schema()";

		private static NonTableEntity Read(IDataReader dr)
		{
			string name = dr.GetString(0);
			// ROUTINE_TYPE is parsed without regard to case; a value that matches no EntityType is
			// treated as a procedure.
			EntityType routineType = Enum.TryParse(dr.GetString(1), true, out EntityType parsedType)
				? parsedType
				: EntityType.Procedure;
			// A null definition is passed on as null.
			string routineDefinition = dr.IsDBNull(2) ? null : dr.GetString(2);

			// Only Function becomes a function entity; every other parsed type becomes a stored
			// procedure.
			return routineType == EntityType.Function
				? NonTableEntity.function(name, SqlDialect.PgSql, routineDefinition)
				: NonTableEntity.storedProc(name, SqlDialect.PgSql, routineDefinition);
		}

		public static IEnumerable<NonTableEntity> GetRoutines(Func<DbAdapterBase> adapterSupplier)
		{
			var results = new List<NonTableEntity>();

			using (var adapter = adapterSupplier())
			using (var dbCommand = adapter.createCommand())
			{
				dbCommand.CommandTimeout = PgSqlSchemaReader.SchemaReaderTimeout;
				dbCommand.CommandText = TheQuery;
				DbAdapterBase.CorrectCommand(dbCommand);
				using (var dr = dbCommand.ExecuteReader())
				{
					while (dr.Read())
					{
						results.Add(Read(dr));
					}
				}
			}

			return results;
		}
	}
}
