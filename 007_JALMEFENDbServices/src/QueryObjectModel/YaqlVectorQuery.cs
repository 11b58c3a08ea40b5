/*
 * Single-column queries, usable as the set of an IN test: getColumns yields only Column, and the
 * base class receives 0 as the row limit. YaqlVectorQueryLimited returns its own LimitRows
 * instead.
 */
using System.Collections.Generic;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	public class YaqlVectorQuery : YaqlQueryBase
	{
		public YaqlScalarAlilased Column;

		public YaqlVectorQuery(YaqlTable mainTable, List<YaqlJoin> yaqlJoins = null)
			: base (mainTable, yaqlJoins)
		{

		}

		public YaqlVectorQuery(YaqlTable mainTable, params YaqlJoin[] yaqlJoins)
			: base(mainTable, yaqlJoins)
		{

		}

		protected override int getLimitRows()
		{
			return 0;
		}

		protected override IEnumerable<YaqlScalarAlilased> getColumns()
		{
			// If Column is unset, the one column yielded is null.
			yield return Column;
		}
	}

	public class YaqlVectorQueryLimited : YaqlVectorQuery
	{
		public int LimitRows = 0;

		public YaqlVectorQueryLimited(YaqlTable mainTable, List<YaqlJoin> yaqlJoins = null)
			: base(mainTable, yaqlJoins)
		{
		}

		public YaqlVectorQueryLimited(YaqlTable mainTable, params YaqlJoin[] yaqlJoins)
			: base(mainTable, yaqlJoins)
		{
		}

		protected override int getLimitRows()
		{
			return LimitRows;
		}
	}
}
