using JALMEFEN.DbServices.Points.MySql;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Points.MySql.Commands;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert
{
	public class MySqlMaintenance : DbmsMaintenance
	{
		protected readonly PointMySql point;

		public MySqlMaintenance(PointMySql point, IExecutionObserver observer) : base(point, observer)
		{
			this.point = point;
		}

		public override void SplitTables(Dictionary<string, int> tables)
		{
			var script = new List<CommandBase>();

			// Max throws on an empty company list.
			int maxCpnyId = Point.getCompanies(true).Select(c => c.Id).Max();

			script.Add(CmdSwitchConstraintsGlobal.Off);

			script.Add(new CmdServiceReloadMaxCompany());

			Point.SchemaReader.ClearCache();

			foreach (var currTable in tables)
			{
				TableHeader tbl = Point.Schema.GetTable(currTable.Key);
				script.AddRange(ScriptGenerator.splitTable(tbl, (SplitOptions)currTable.Value, maxCpnyId, Point.DbmsVersion));
			}

			// Only the constraints-off and reload commands mean no table produced a split script.
			if (script.Count == 2)
			{
				return;
			}

			script.Add(CmdSwitchConstraintsGlobal.On);

			execute(script);

			// The cache is cleared so the FK script is built from the schema after the split.
			Point.SchemaReader.ClearCache();
			execute(Point.getDbKeeper().getAdjustFkScript(Point.Schema));
		}

		public override long GetDbSize()
		{
			// Data and index bytes of every table in the current database.
			var query = "SUM(data_length + index_length) FROM information_schema.tables WHERE table_schema = DATABASE()";

			return point.selectScalar<long>(query, false).GetValueOrDefault();
		}
	}
}
