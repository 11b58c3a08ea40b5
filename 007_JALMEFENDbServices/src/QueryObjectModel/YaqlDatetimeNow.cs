/*
 * Renders the database's current-time expression as a scalar, picking the scripter's UTC or local
 * variant by the Utc flag, and always reports DateTime.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using static System.Data.SqlDbType;
using static JALMEFEN.DbServices.Scripting.DbmsPlatform;

// ReSharper disable InconsistentNaming

namespace JALMEFEN.DbServices.QueryObjectModel
{
	class YaqlDatetimeNow : YaqlScalar, YaqlArgument
	{
		/// <summary>
		/// Defaults to false, so the local Now expression is emitted unless this is set.
		/// </summary>
		public bool Utc = false;

        public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
			=> Utc ? scripter.UtcNow : scripter.Now;

		public System.TypeCode GetExpectedType()
		{
			return TypeCode.DateTime;
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform)
			=> this;
	}
}
