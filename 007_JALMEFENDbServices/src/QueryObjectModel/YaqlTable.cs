using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// A row source of a query: a schema table, a subquery or a set of literal rows.
	/// </summary>
	public interface YaqlTable
	{
		string Alias { get; }

		string ToSql(CommandScripter sql, SqlGenerationOptions options = null);

		void ValidateTableName(IDataSchema schema, bool isResultTable = false);

		void EnsureScalarTypes(IDataSchema schema, DbmsPlatform pointPlatform);
	}
}
