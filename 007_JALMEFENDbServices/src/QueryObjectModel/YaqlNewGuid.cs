using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;

// ReSharper disable InconsistentNaming

namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// Produces the database's own new-identifier expression, so the value is generated on the
	/// server side.
	/// </summary>
	class YaqlNewGuid: YaqlScalar, YaqlArgument
	{
		/// <summary>
		/// Defines commandString that need be executed in database that returns new GUID
		/// </summary>
		/// <param name="scripter"></param>
		/// <returns></returns>
		public virtual string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
			=> scripter.NewUuid;

		public System.TypeCode GetExpectedType()
		{
			return System.TypeCode.Object;
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform)
			=> this;
	}
}
