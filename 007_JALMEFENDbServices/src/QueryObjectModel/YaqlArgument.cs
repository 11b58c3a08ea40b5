using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// Any piece of a query that renders itself as SQL for a scripter's dialect.
	/// </summary>
	public interface YaqlArgument
	{
		/// <summary>
		/// Null options mean aliases are emitted and subqueries are wrapped in parentheses.
		/// </summary>
		string ToSql(CommandScripter scripter, SqlGenerationOptions options = null);
	}
}
