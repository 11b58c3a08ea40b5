/*
 * Runs the steps of a database install or upgrade against a point: creating databases from
 * scripts, running native or virtual SQL files, applying schema XML before and after data changes,
 * filling reference tables and writing the Version row. ExecuteSingleRequest dispatches a
 * DatabaseScriptRequest to one of these runners. The schema runners first extend the target schema
 * with attribute tables and NoteID indices, then let the point's keeper produce commands to
 * execute. Most runners set the context's timeout multiplier before executing and clear the schema
 * reader's cache afterwards, so later steps read the changed structure.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JALMEFEN.BulkInsert.Installer.SysUpdates;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.FileSystem;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.MsSql.NativeMetadata;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.BulkInsert.Installer
{
	public static class PointInstallationExtensions
	{
		/// <summary>
		/// Replaces the schema's version list with the given version, or with the point's stored
		/// versions when none is given, before writing the schema to XML.
		/// </summary>
		public static void SchemaSnapshotToXml(this PointDbmsBase point, string destFileName, DataVersion version = null)
		{
			var db = point.Schema as DataSchema;
			db.Versions = (version != null) ? new List<DataVersion> { version } : point.getDataVersions();
			PointFileSystem.SaveSchemaToXml(destFileName, point.Schema);
		}

		public static PointMsSqlServer CreateDatabaseWithSqlScripts(
			string connString,
			IEnumerable<string> creationScripts,
			ExecutionContext context,
			string dbName = null)
		{
			// A generated name is "tmp_" followed by the GUID's 32 hex digits with the dashes
			// removed.
			if (dbName == null)
				dbName = $"tmp_{Guid.NewGuid().ToString().Replace("-", "")}";
			// make sure it is going to connect to new database later
			connString = new SqlConnectionStringBuilder(connString) { InitialCatalog = dbName }.ToString();

			var point = new PointMsSqlServer(connString, false, false);

			// The database is created first, and the scripts then run through the same point,
			// whose connection string already targets the new database.
			point.executeSingleCommand(new CmdDatabaseCreate { dbName = dbName }, context);

			// executing every create script one by one 
			foreach (var script in creationScripts)
			{
				var batches = point.Scripter.ScriptIntoBatches(File.ReadAllText(script), Path.GetFileNameWithoutExtension(script));
				point.executeNativeSql(batches, context);
			}

			// The cache is dropped so the returned point reads the objects the scripts just
			// created.
			point.SchemaReader.ClearCache();
			return point;
		}

		public static void ExecuteSingleRequest(this PointDbmsBase point, DatabaseScriptRequest request, ExecutionContext context)
		{
			// Request methods without a case here are silently ignored.
			switch (request.ExecMethod)
			{
				case ExecutionMethod.NativeSql:
					point.RunNativeSql(request.FileName, context);
					break;
				case ExecutionMethod.VirtualSql:
					point.RunVirtualSql(request.FileName, context);
					break;
				case ExecutionMethod.SchemaFirst:
					point.RunSchemaFirst(request.FileName, context, request.IsCustomScript);
					break;
				case ExecutionMethod.SchemaLast:
					point.RunSchemaLast(request.FileName, context);
					break;
				case ExecutionMethod.GenerateDateInfo:
					point.GenerateDateInfo(context);
					break;
				case ExecutionMethod.InitializeDistributedCache:
					point.InitializeDistributedCache(context);
					break;
				case ExecutionMethod.InitializePartitions:
					point.InitializePartitions(context);
					break;
			}
		}

		/// <summary>
		/// The file name without extension labels the batches produced by the scripter.
		/// </summary>
		public static void RunNativeSql(this PointDbmsBase point, string sqlFileName, ExecutionContext context, int timeoutMultiplier = 600)
		{
			var script = File.ReadAllText(sqlFileName);
			var batches = point.Scripter.ScriptIntoBatches(script, Path.GetFileNameWithoutExtension(sqlFileName));

			context.TimeoutMultiplier = timeoutMultiplier;

			point.executeNativeSql(batches, context);
		}

		public static void RunSchemaLast(this PointDbmsBase point, string schemaFileName, ExecutionContext context, int timeoutMultiplier = 600)
		{
			var destSchema = PointFileSystem.ReadSchemaFromXml(schemaFileName);
			RunSchemaLast(point, destSchema, context, timeoutMultiplier);
		}

		public static void RunSchemaLast(this PointDbmsBase point, DataSchema schema, ExecutionContext context, int timeoutMultiplier = 600)
		{
			// The schema is adapted to the point's DBMS before any difference is computed.
			point.SchemaTransformer.AdjustSchema(schema);
			// The flag stays on only while the column-type script is generated and run; the cache
			// is cleared before and after so the reader re-reads columns under each setting.
			ColumnReader.TREAT_SMALLDATETIME_AS_UDT = true;
			point.SchemaReader.ClearCache();
			var dbKeeper = point.getDbKeeper();
			// Without an update id from the context, -1 is used here, whereas the other runners
			// fall back to 0.
			dbKeeper.UpdateId = context.UpdateId ?? -1;

			// 0..0.6 progress segment
			context.TimeoutMultiplier = timeoutMultiplier;
			context.EventsObserver.Progress("Analyzing tables and columns difference", 0f);

			GenerateKvExtensionTables(schema);
			GenerateIndicesForNoteId(schema);

			// Compares against the live schema, so the target keeps wider datetime types that
			// already exist in the database.
			schema.UpdateToKeepBigDateTimes(point.Schema);

			var datascript = dbKeeper.getGenerateLastScript(schema);
			context.EventsObserver.PushProgressFrame(0f, 0.6f, "Adjust columns' types");
			point.executeCommands(datascript, context);

			context.EventsObserver.PopProgressFrame();
			ColumnReader.TREAT_SMALLDATETIME_AS_UDT = false;
			point.SchemaReader.ClearCache();

			// 0.6..1 progress segment
			context.EventsObserver.PushProgressFrame(0.6f, 1f, "Adjust relations between tables");
			// Foreign keys are adjusted after column types change, in the second progress frame
			// covering 0.6 to 1.
			var scriptFk = dbKeeper.getAdjustFkScript(schema);
			point.executeCommands(scriptFk, context);
			context.EventsObserver.PopProgressFrame();
		}

		public static void RunSchemaFirst(this PointDbmsBase point, string schemaFileName, ExecutionContext context, bool customScript, int timeoutMultiplier = 100)
		{
			var destSchema = PointFileSystem.ReadSchemaFromXml(schemaFileName);
			RunSchemaFirst(point, destSchema, context, customScript, timeoutMultiplier);
		}

		/// <summary>
		/// Builds the first-phase script from the target schema, with the customScript flag passed
		/// to the keeper, and runs it with a lower default timeout multiplier than the other
		/// runners.
		/// </summary>
		public static void RunSchemaFirst(this PointDbmsBase point, DataSchema schema, ExecutionContext context, bool customScript, int timeoutMultiplier = 100)
		{
			var dbKeeper = point.getDbKeeper();
			dbKeeper.UpdateId = context.UpdateId ?? 0;

			GenerateKvExtensionTables(schema);
			GenerateIndicesForNoteId(schema);
			context.TimeoutMultiplier = timeoutMultiplier;
			var datascript = dbKeeper.getGenerateFirstScript(schema, customScript);
			point.executeCommands(datascript, context);
			point.SchemaReader.ClearCache();
		}

		public static void GenerateDateInfo(this PointDbmsBase point, ExecutionContext context, int timeoutMultiplier = 600)
		{
			// Looked up before the row count, so the insert commands reference the schema's own
			// DateInfo table.
			var dateinfo = point.Schema.GetTable("DateInfo");
			context.TimeoutMultiplier = timeoutMultiplier;

			var rowCount = ((DbmsTableAdapter)point.GetTable("DateInfo", FileMode.Open)).CountRows();
			// 39969 is the inclusive day count from 1970-01-01 to 2079-06-06, so a table that
			// already holds that many rows is treated as filled and left alone.
			if (rowCount == 39969) return;

			// The truncate goes first in the command list, so the inserts always start from an
			// empty table.
			var cmds = new List<CommandBase> { new CmdTruncate("DateInfo") };
			var start = new DateTime(1970, 1, 1);
			var end = new DateTime(2079, 6, 6);

			var chunks = (from item in MakeDateRange(start, end).Select((dt, i) =>
						  {
							  // Maps months to quarters: May gives (5 + 2) / 3 = 2, and December
							  // gives 14 / 3 = 4.
							  var q = (dt.Month + 2) / 3;
							  // The day is also stored as its yyyyMMdd text, e.g. 19700101.
							  var sqlDateId = dt.Date.ToString("yyyyMMdd");
							  return new { row = new object[] { dt.Date, dt.Year, dt.Month, dt.Day, q, sqlDateId }, i };
						  })
						  group item.row by item.i / 1000 into g
						  select g.ToList()).ToList();

			foreach (var chunk in chunks)
				cmds.Add(new CmdInsertBatch(dateinfo, chunk));

			point.executeCommands(cmds, context);
		}

		public static void InitializeDistributedCache(this PointDbmsBase point, ExecutionContext context)
		{
			// An existing table is emptied; otherwise the scripter's creation batches are run.
			if (point.Schema.TableExists("DistributedCache"))
			{
				point.executeSingleCommand(new CmdTruncate("DistributedCache"), context);
			}
			else
			{
				point.executeNativeSql(point.Scripter.CreateDistributedCacheTable().ToList(), context);
			}
		}

		public static void InitializePartitions(this PointDbmsBase point, ExecutionContext context)
		{
			var dbKeeper = point.getDbKeeper();
			// The keeper builds the partition script from the point's current state; no target
			// schema is involved.
			dbKeeper.UpdateId = context.UpdateId ?? 0;

			var datascript = dbKeeper.getGeneratePartitionScript();
			point.executeCommands(datascript, context);
			point.SchemaReader.ClearCache();
		}

		private static IEnumerable<DateTime> MakeDateRange(DateTime start, DateTime end)
		{
			// Both ends are included, and each step adds one day; if start is later than end,
			// nothing is yielded.
			while (start <= end)
			{
				yield return start;
				start = start.AddDays(1);
			}
		}

		public static IEnumerable<string> ValidateSchemaBeforeUpgrade(this PointDbmsBase point)
		{
			// Lazy: each table that is not a view and has no primary key produces one message when
			// the sequence is enumerated.
			foreach (var t in point.Schema.Where(t => !t.IsView))
			{
				if ((t.GetPrimaryKey()) == null)
					yield return JALMEFEN.DbServices.Messages.format("Table {0} does not have a primary key. Primary key is required for every table in the database.", t.Name);
			}
		}

		public static void RunVirtualSql(this PointDbmsBase point, string fileName, ExecutionContext context, int timeoutMultiplier = 120)
		{
			string vmScript = File.ReadAllText(fileName);

			context.TimeoutMultiplier = timeoutMultiplier;

			// The generic scripter splits the file whatever the point's DBMS, and the pipeline
			// depends on whether the platform has the LinqProvider flag.
			var batches = PointMsSqlServer.GenericScripter.ScriptIntoBatches(vmScript, Path.GetFileNameWithoutExtension(fileName));
			new VmSqlExecutor(point) { UpdateID = context.UpdateId }
				.execute(batches, context, point.Platform.HasFlag(DbmsPlatform.LinqProvider) ? BatchExecutionPipeline.ParsedScripts : BatchExecutionPipeline.Scripter);
			point.SchemaReader.ClearCache();
		}

		public static CommandBase getVersionUpdateCommand(this PointDbmsBase point, DataVersion version)
		{
			const string TypeColumn = "Type";
			// Whether the Version table has a "Type" column selects the layout: without it, rows
			// are keyed by component type; with it, a single row per database holds the component
			// name in Type.
			var supportRedundantType = JALMEFEN.DbServices.Model.Entities.TableHeader.IndexOfColumn(point.SchemaReader.getTableColumns("Version", false), TypeColumn) >= 0;

			var versions = point.getDataVersions();

			if (!supportRedundantType)
			{
				// A new row is inserted only when no stored version has this component type;
				// otherwise that row is updated.
				if (versions.GetVersionOfType(version.ComponentType) == null)
				{
					return new CmdInsert("Version")
					{
						Columns =
						{
							Yaql.column("DatabaseID"), Yaql.column("ComponentName"), Yaql.column("ComponentType"), Yaql.column("Version"), Yaql.column("Hash"), Yaql.column("Date"),
						},
						FirstRow =
						{
							Yaql.constant(1), Yaql.constant(version.ComponentName), Yaql.constant((char)version.ComponentType), Yaql.constant(version.Version.ToString()), Yaql.constant(version.Hash), Yaql.now()
						}
					};
				}
				else
				{
					var cmd = new CmdUpdate("Version")
					{
						Condition = Yaql.and(Yaql.eq(Yaql.column("DatabaseID"), 1), Yaql.eq(Yaql.column("ComponentType"), (char)version.ComponentType)),
						AssignValues = { { "Version", Yaql.constant(version.Version.ToString()) }, { "Hash", Yaql.constant(version.Hash) }, { "Date", Yaql.now() } },
					};
					if (!string.IsNullOrWhiteSpace(version.ComponentName))
						cmd.AssignValues["ComponentName"] = Yaql.constant(version.ComponentName);
					// Reassigning the key removes and re-adds it, so ComponentType comes last in
					// the assignments even when ComponentName was added above.
					cmd.AssignValues["ComponentType"] = Yaql.constant((char)version.ComponentType); // always set ComponentType as the very last column
					return cmd;
				}
			}

			// support both column
			if (versions.GetVersionOfType(version.ComponentType) == null)
			{
				return new CmdInsert("Version")
				{
					Columns =
					{
						Yaql.column("DatabaseID"), Yaql.column(TypeColumn), Yaql.column("Version"), Yaql.column("Hash"), Yaql.column("Date"),
					},
					FirstRow =
					{
						Yaql.constant(1), Yaql.constant(version.ComponentName), Yaql.constant(version.Version.ToString()), Yaql.constant(version.Hash), Yaql.now()
					}
				};
			}
			else
			{
				// In this layout the update matches only on DatabaseID 1, and Type changes only
				// when a component name is given.
				var cmd = new CmdUpdate("Version")
				{
					Condition = Yaql.eq(Yaql.column("DatabaseID"), 1),
					AssignValues = { { "Version", Yaql.constant(version.Version.ToString()) }, { "Hash", Yaql.constant(version.Hash) }, { "Date", Yaql.now() }, }
				};
				if (!string.IsNullOrWhiteSpace(version.ComponentName))
					cmd.AssignValues["Type"] = Yaql.constant(version.ComponentName);

				return cmd;
			}
		}

		public static void GenerateKvExtensionTables(this DataSchema schema)
		{
			// Names are copied first because new attribute tables are added to the schema inside
			// the loop.
			foreach (var name in schema.GetTableNames().ToArray())
			{
				var table = schema.GetTable(name);
				// E.g. a table "Order" with a NoteID gets a companion "OrderKvExt" built from the
				// attributes template, unless one already exists.
				var tableNameWithSuffix = name + "KvExt";
				if (table.HasNoteId() && table.Status != TableEntityStatus.Added /*do not auto-create attribute tables for added tables as it is an anti-pattern and won't pass syntax check*/ && schema.GetTable(tableNameWithSuffix) == null)
					schema.AddOrUpdate(DbServices.Model.ValrirexDb.AttributesTableTemplate.GetL2Clone(tableNameWithSuffix));
			}
		}
		public static void GenerateIndicesForNoteId(this DataSchema schema)
		{
			var firstDataVersion = schema.Versions.GetPrimaryVersion() ?? schema.Versions.First();
			var currentVersionOfSchema = new Version(firstDataVersion.Version);
			var versionWhenDropIndexYKeyIntroduced = new Version(19, 192, 68, 49);
			var dbSupportsIndicesOnNoteId = currentVersionOfSchema.CompareTo(versionWhenDropIndexYKeyIntroduced) >= 0;
			foreach (var table in schema)
			{
				TableIndex tableIndexWithNoteId = null;
				var noteIdColumn = table.Columns.FirstOrDefault(c => "NoteID".Equals(c.Name, StringComparison.OrdinalIgnoreCase));
				if (table.HasCompanyId() && noteIdColumn != null)
				{
					foreach (var tableIndex in table.Indices)
					{
						// An index counts only if it holds both CompanyID and NoteID; the first
						// such index found ends the search.
						if (tableIndex.Columns.Any(
							tc => tc.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase)))
						{
							if (tableIndex.Columns.Any(
								tz => tz.Name.Equals("NoteID", StringComparison.OrdinalIgnoreCase)))
							{
								tableIndexWithNoteId = tableIndex;
								break;
							}
						}
					}

					if (tableIndexWithNoteId == null)
					{
						var indexName = table.Name + "_NoteID"; // must match the default name when firstly creating it to avoid updating it before drop index operation happens
						var tableIndex = TableIndex.key(indexName, "NoteID", "CompanyID");
						// Unique only when the schema version allows it, the table is not listed
						// in TablesWithNonUniqueNoteId and NoteID is a uniqueidentifier column.
						tableIndex.IsUnique = dbSupportsIndicesOnNoteId && !Notes.TablesWithNonUniqueNoteId.Contains(table.Name) && noteIdColumn.Type == System.Data.SqlDbType.UniqueIdentifier; // common tables may store same note id twice in the table (for multiple BAccounts) - do not index it as unique (as CarryUpdate may want to double-populate it)
						table.Indices.Add(tableIndex);
					}
				}
			}
		}

		public static void UpdateToKeepBigDateTimes(this DataSchema toBe, IDataSchema asIs)
		{
			foreach (var tab in toBe)
			{
				// Only smalldatetime columns in the target are checked against a column of the
				// same name, matched case-insensitively, in the live schema.
				foreach (var col in tab.Columns.Where(a => a.Type == System.Data.SqlDbType.SmallDateTime))
				{
					var liveColumn = asIs
						.GetTable(tab.Name)
						.Columns.FirstOrDefault(a => (a.Type == System.Data.SqlDbType.DateTime2 || a.Type == System.Data.SqlDbType.DateTime) && a.Name.Equals(col.Name, StringComparison.OrdinalIgnoreCase));
					// If the live column is datetime or datetime2, the target takes that type, so
					// the later script does not narrow it back to smalldatetime.
					if (liveColumn != null)
						col.Type = liveColumn.Type;
				}
			}
		}
	}
}
