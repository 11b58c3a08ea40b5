/*
 * Wraps a fixed string as a query scalar whose SQL is that string unchanged, reporting Object as
 * its type and returning itself unaltered when scalar types are ensured.
 */
namespace JALMEFEN.DbServices.QueryObjectModel
{
	internal class YaqlRawScalar : YaqlScalar, YaqlArgument
	{
		private readonly string value;
		public YaqlRawScalar(string val) { value = val; }

		public string ToSql(Points.DbmsBase.CommandScripter scripter, Points.DbmsBase.SqlGenerationOptions options = null)
		{
			// Scripter and options are ignored; the text goes out verbatim.
			return value;
		}

		public System.TypeCode GetExpectedType()
		{
			return System.TypeCode.Object;
		}

		public YaqlScalar EnsureScalarTypes(System.Collections.Generic.Dictionary<YaqlSchemaTable, System.Collections.Generic.List<Model.Entities.TableColumn>> tableColumns,
													System.Data.SqlDbType dbt,
													Scripting.DbmsPlatform pointPlatform)
		{
			// No column lookup or conversion happens; the same instance comes back.
			return this;
		}
	}
}
