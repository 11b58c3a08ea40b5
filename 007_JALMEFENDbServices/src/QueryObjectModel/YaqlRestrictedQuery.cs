using System.Collections.Generic;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// A statement with joins and a WHERE condition, which company restrictions are added to.
	/// </summary>
	public interface YaqlRestrictedQuery
	{
		YaqlCondition Condition { get; set; }

		List<YaqlJoin> Joins { get; }
	}
}
