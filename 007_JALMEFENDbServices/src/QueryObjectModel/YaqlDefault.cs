/*
 * Stands for a column's default value in an INSERT, delegating the SQL text for the named column
 * to the scripter.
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
	class YaqlDefault: YaqlScalar, YaqlArgument
	{
		public readonly string ColumnName;

		public YaqlDefault(string columnName)
			=> ColumnName = columnName;
		

		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
			=> scripter.getDefaultValueForInsert(ColumnName);

		/// <summary>
		/// Reports Object for every column, since no column type is consulted here.
		/// </summary>
		public System.TypeCode GetExpectedType()
		{
			return TypeCode.Object;
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform)
			=> this;

		/// <summary>
		/// Produces text such as default(`Price`) for a column named Price.
		/// </summary>
		public override string ToString()
		{
			return "default(`" + ColumnName + "`)";
		}
	}
}
