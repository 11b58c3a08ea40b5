using System.Data;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Points.DbmsBase
{
	/// <summary>
	/// Dialect details a scripter knows besides rendering commands: literal values, row limits and
	/// what the dialect accepts as defaults and partitions.
	/// </summary>
	public interface DialectScripter
	{
		string getValueStringSqlDbType<T>(T value, SqlDbType dbt);

		string scriptTopClauseIfApplicable(int limit);

		string scriptLimitClauseIfApplicable(int limit);

		bool IsValidColumnDefault(TableColumn column);

		bool hasInvalidPartitions(TableHeader table);
	}
}
