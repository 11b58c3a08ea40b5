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
	/// <summary>
	/// The difference between a scalar and vector object is that vectors return
	/// a vector, and scalars return a single value
	/// </summary>
	public class YaqlScalarQuery : YaqlVectorQuery, YaqlScalar, YaqlArgument
	{
		/// <summary>
		/// Constructs a YaqlSchemaTable with the given table name (aliased or not)
		/// </summary>
		/// <param name="mainTable">The table this query will be applied to</param>
		/// <param name="yaqlJoins">list of YaqlJoins that will result in the join part of the SELECT statement</param>
		public YaqlScalarQuery(YaqlTable mainTable, List<YaqlJoin> yaqlJoins = null)
			: base (mainTable, yaqlJoins)
		{ }

		/// <summary>
		/// A row limit of one makes the subquery yield at most a single value.
		/// </summary>
		protected override int getLimitRows() => 1;

		/// <summary>
		/// Empty is reported because the selected column's type is not known here.
		/// </summary>
		public System.TypeCode GetExpectedType()
		{
			return System.TypeCode.Empty;
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform)
			=> this;
	}
}
