/*
 * Turns a table's unique indexes off or on by scripting drops or creates of them. Only the unique
 * indexes that are neither primary keys nor full-text are included. Instances are built through
 * On_Indices or Off_Indices, which take the table and pick its indexes through createForTable.
 */
using System.Collections.Generic;
using System.Linq;
using CommandType = JALMEFEN.DbServices.Commands.CommandType;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;

namespace JALMEFEN.DbServices.Points.PgSql.Commands
{
	public class CmdSwitchConstraintsOnTable : CommandDbSpecific<PgSqlScripter>
	{
		private TableHeader _table;
		/// <summary>
		/// A separate list filled once at creation, so indexes added to the table's Indices
		/// afterwards are not included.
		/// </summary>
		private readonly List<TableIndex> _indices = new List<TableIndex>();
		public bool Enable;
		public bool CheckBeforeCreate;

		public override CommandType CommandType => CommandType.Table | CommandType.ServerVariables | CommandType.Special | CommandType.Constraints;

		protected override IEnumerable<string> getSpecificSql(PgSqlScripter sql)
		{
			var result = Enumerable.Empty<string>();
			foreach (var index in _indices)
			{
				// The pieces are concatenated lazily, with one drop or create per index in list
				// order; nothing is generated until the result is enumerated, and with no matching
				// indexes the result is empty.
				result = result.Concat(Enable
					? new CmdIndexCreate(index, _table) { CheckBeforeCreate = CheckBeforeCreate }.getSQL(sql)
					: new CmdIndexDrop(_table.Name, index).getSQL(sql));
			}

			return result;
		}

		public override SqlDialect dialect => SqlDialect.PgSql;

		public override string ToString()
		{
			return $"Switch {(Enable ? "ON" : "OFF")} unique indexes on table \"{_table.Name}\"";
		}

		/// <summary>
		/// withCheck is passed as CheckBeforeCreate to each CmdIndexCreate and defaults to false.
		/// </summary>
		public static CmdSwitchConstraintsOnTable On_Indices(TableHeader toBe, bool withCheck = false)
		{
			var ret = createForTable(toBe);
			ret.Enable = true;
			ret.CheckBeforeCreate = withCheck;
			return ret;
		}

		public static CmdSwitchConstraintsOnTable Off_Indices(TableHeader toBe)
		{
			var ret = createForTable(toBe);
			ret.Enable = false;
			return ret;
		}

		static private CmdSwitchConstraintsOnTable createForTable(TableHeader th)
		{
			var ret = new CmdSwitchConstraintsOnTable {_table = th};
			// For example, a table with a primary key, one unique index and one unique full-text
			// index contributes only the plain unique index.
			ret._indices.AddRange(th.Indices.Where(ix => !ix.IsPrimaryKey && ix.IsUnique && !ix.IsFullText));

			return ret;
		}
	}
}
