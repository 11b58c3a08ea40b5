using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// A table joined to a query, with the kind of join and its ON condition.
	/// </summary>
	public interface YaqlJoin
	{
		YaqlTable Source { get; }

		YaqlCondition Condition { get; set; }

		YaqlJoinType Join { get; }

		string toSql(CommandScripter sql, SqlGenerationOptions options = null);

		void ValidateTableNames(IDataSchema validNames);
	}
}
