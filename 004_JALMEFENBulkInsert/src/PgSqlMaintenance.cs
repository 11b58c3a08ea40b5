/*
 * PostgreSQL counterpart of the maintenance steps, which runs stored procedures for full text and
 * sequences and generates the table-split commands itself. SplitTables wraps the generated
 * commands between global constraint switches, runs them, then rebuilds foreign keys from the
 * refreshed schema.
 */
using JALMEFEN.DbServices.Points.PgSql;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Utils;
using System.Linq;
using Serilog;
using System.Diagnostics.Contracts;
using JALMEFEN.DbServices.Model.DbReports;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Points.PgSql.Commands;
using System.Collections.Generic;
using System;
using JALMEFEN.DbServices.Configuration;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert
{
	public class PgSqlMaintenance : DbmsMaintenance
	{
		protected readonly PointPgSql point;
		
		public PgSqlMaintenance(PointPgSql point, IExecutionObserver observer) : base(point, observer)
		{
			this.point = point;
		}

		/// <summary>
		/// https://wiki.postgresql.org/wiki/Fixing_Sequences
		/// </summary>
		public override void ReinitialiseSequences()
		{
			executeWithLogger(new CmdPgSqlStoredProcCall("pg_reinitialize_sequences"));
		}

		public override void FixUsersAndObjectsSchema(Action<ObjectInDifferentSchema> untransferrableListener, bool fixUserSchema = true)
		{
			// The only step here is changing the schema owner, and only when the database reports
			// that it needs it; nothing is passed to the listener.
			if (Point.IsDatabaseNeedsSetsCorrectSettings())
				execute(new CmdAlterSchemaOwner() { dbName = Point.DbName, schemaName = Point.DbSchema });
		}

		public override void SplitTables(Dictionary<string, int> tables)
		{
			var script = new List<CommandBase>();

			// Max throws if getCompanies returns no companies.
			int maxCpnyId = Point.getCompanies(true).Select(c => c.Id).Max();

			// The first two commands are fixed, so a count of 2 later means no table produced
			// split commands.
			script.Add(CmdSwitchConstraintsGlobal.Off);

			script.Add(new CmdServiceReloadMaxCompany());

			// The cache is cleared before table headers are read, and again after the split so
			// that the FK pass reads the changed schema.
			Point.SchemaReader.ClearCache();

			// save all constraints aside
			var constraints = new Dictionary<string, List<TableForeignKey>>();
			foreach (var currTable in tables)
			{
				TableHeader tbl = Point.Schema.GetTable(currTable.Key);
				constraints.Add(tbl.Name, tbl.ForeignKeys);
				script.AddRange(ScriptGenerator.splitTable(tbl, (SplitOptions)currTable.Value, maxCpnyId, Point.DbmsVersion));
			}

			// Nothing is executed, so constraints are never switched off when no table needs
			// splitting.
			if (script.Count == 2)
			{
				return;
			}

			script.Add(CmdSwitchConstraintsGlobal.On);

			execute(script);

			script.Clear();
			Point.SchemaReader.ClearCache();

			// Process FK constraints
			script = Point.getDbKeeper().getAdjustFkScript(Point.Schema);
			execute(script);
		}

		public override IEnumerable<CommandBase> DisableFullTextScript
		{
			get
			{
				yield return new CmdPgSqlStoredProcCall("pp_DisableFullText");
			}
		}
		public override IEnumerable<CommandBase> EnableFullTextScript
		{
			get
			{
				yield return new CmdPgSqlStoredProcCall("pp_EnableFullText");
			}
		}
		public override long GetDbSize()
		{
			// pg_database_size returns bytes; a null result yields 0.
			var query = $"pg_database_size({Point.Scripter.quoteLiteral(Point.DbName)})";
			
			return Point.selectScalar<long>(query, true).GetValueOrDefault();
		}
	}
}
