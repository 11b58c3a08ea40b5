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
	/// Represents exists clause in SQL where conditions is used to define the existence of records
	/// EXAMPLES:
	/// ... WHERE EXSISTS (SELECT COUNT(*) FROM [TABLE] WHERE Name LIKE '%DocType' GROUP BY DocType HAVING DocType = 'SO' AND COUNT(*) < 1)
	/// ... WHERE EXSISTS (SELECT COUNT(*) FROM [TABLE] WHERE Name LIKE '%DocType')
	/// ... WHERE EXSISTS (SELECT 1 FROM [TABLE] WHERE Name LIKE '%DocType')
	/// </summary>
	public class YaqlExistsQuery: YaqlQueryBase, YaqlCondition, YaqlArgument
	{
		/// <summary>
		/// EXISTS needs no real columns, so a constant 1 is selected.
		/// </summary>
		public static readonly YaqlScalarAlilased One = new YaqlScalarAlilased(Yaql.constant(1));
		public YaqlExistsQuery(YaqlTable mainTable, List<YaqlJoin> yaqlJoins = null)
			: base(mainTable, yaqlJoins)
		{ }

		/// <summary>
		/// Zero means no TOP or LIMIT clause is wanted.
		/// </summary>
		protected override int getLimitRows() => 0;

		protected override IEnumerable<YaqlScalarAlilased> getColumns()
		{
			yield return One;
		}

		public override string ToSql(CommandScripter sql, SqlGenerationOptions options = null)
		{
			// The base query adds its own parentheses unless the options turn them off, which
			// would leave EXISTS followed directly by SELECT.
			return "EXISTS" + base.ToSql(sql, options);
		}

		public YaqlCondition EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tables, DbmsPlatform pointPlatform)
			=> this;
	}
}
