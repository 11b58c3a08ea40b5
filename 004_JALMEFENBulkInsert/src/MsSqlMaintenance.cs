/*
 * SQL Server maintenance around a bulk operation: full-text toggling and table splitting through
 * stored procedures, recovery-mode switching, file shrinking, schema fixes and size reporting.
 * When the lock handler asks for shrinking, AfterDatabaseLocked switches recovery to SIMPLE and
 * shrinks the log, storing the old mode on the handler. AfterDatabaseUnlocked then restores that
 * mode, shrinks the database and moves users and objects into dbo. The DBCC commands run with the
 * command timeout raised for their duration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.MsSql;
using JALMEFEN.DbServices.Points.MsSql.Commands;
using JALMEFEN.DbServices.Utils;
using Serilog;
using static System.String;
using JALMEFEN.BulkInsert.Installer;
using JALMEFEN.DbServices.Configuration;
using JALMEFEN.DbServices.Model.DbReports;
using Serilog.Events;

namespace JALMEFEN.BulkInsert
{
	public class MsSqlMaintenance : DbmsMaintenance
	{
		protected readonly PointMsSqlServer point;
		
		public MsSqlMaintenance(PointMsSqlServer point, IExecutionObserver observer) : base(point, observer)
		{
			this.point = point;
		}

		public override IEnumerable<CommandBase> DisableFullTextScript
		{
			get
			{
				yield return new CmdExecuteStoredProc("pp_DisableFullText");
			}
		}

		public override IEnumerable<CommandBase> EnableFullTextScript
		{
			get
			{
				yield return new CmdExecuteStoredProc("pp_EnableFullText");
			}
		}

		/// <summary>
		/// 30 * 60 = 1800; swapped into Point.DefaultCommandTimeout for the shrink commands, then
		/// swapped back.
		/// </summary>
		private int _halfHourTimeout = 30 * 60;

		public override void AfterDatabaseLocked(DatabaseLockHandler lockHandler)
		{
			if (lockHandler.Shrink)
			{
				// The block may run more than once; after an attempt has switched to SIMPLE, a
				// later read could return SIMPLE, so only the first mode read is kept for
				// RestoreRecovery.
				var modeSaved = false;
				RetryableOperation.DoOperation(() =>
				{
					var mode = SimplifyRecovery();
					if (!modeSaved)
					{
						lockHandler.RecoveryMode = mode;
						modeSaved = true;
					}
					ShrinkFile("LOG");
				});
			}
		}

		public override void AfterDatabaseUnlocked(DatabaseLockHandler lockHandler)
		{
			if (lockHandler.Shrink)
			{
				RestoreRecovery(lockHandler.RecoveryMode);
				ShrinkDatabase(lockHandler.OperationComplete);
			}

			//if customer app has any object or user which is not transferrable -> we need to print about them
			var mssqlProblems = new List<ObjectInDifferentSchema>();
			// Problems are collected so that all of them go into one warning.
			FixUsersAndObjectsSchema(problem => mssqlProblems.Add(problem));
			if (mssqlProblems.Any())
			{
				Log.Warning(Join(Environment.NewLine, mssqlProblems.Select(u => $"The system could not transfer the object {u.Schema}.{u.Name} of type {u.Type} into [dbo] schema because there is already a counterpart object. Please remove the duplicates from either schema to ensure environment consistency")));
			}
		}

		public override void SplitTables(Dictionary<string, int> tables)
		{
			List<CommandBase> script = new List<CommandBase>();

			// One pp_SplitTable call per entry, with the table name and its integer option, all
			// run as a single command list.
			script.AddRange(
				from kv in tables
				select new CmdExecuteStoredProc("pp_SplitTable",
					Tuple.Create("tableName", kv.Key),
					Tuple.Create("option", kv.Value)));

			point.executeCommands(script, context);
		}

		public string SimplifyRecovery()
		{
			const string SIMPLE = "SIMPLE";

			// The mode is returned as it was read, before any switch, so the caller can restore
			// it; a null or empty mode is left unchanged.
			var result = point.getRecoveryMode();

			if (!IsNullOrEmpty(result) &&
				result != SIMPLE)
			{
				point.setRecoveryMode(SIMPLE);
			}

			return result;
		}

		public void RestoreRecovery(string mode)
		{
			const string SIMPLE = "SIMPLE";

			// Mirrors SimplifyRecovery: a null, empty or SIMPLE mode means nothing was switched,
			// so there is nothing to restore.
			if (IsNullOrEmpty(mode) || mode == SIMPLE)
			{
				return;
			}

			point.setRecoveryMode(mode);
		}

		public void ShrinkDatabase(bool success)
		{
			int timeout = Point.DefaultCommandTimeout;
			Point.DefaultCommandTimeout = _halfHourTimeout;
			var statement = $"DBCC SHRINKDATABASE ({Point.Scripter.quoteLiteral(Point.DbName)})";
			var script = Point.Scripter.ScriptIntoBatches(statement);
			Point.executeNativeSql(script, context);
			Point.DefaultCommandTimeout = timeout;
		}

		public void ShrinkFile(string fileType)
		{
			int timeout = Point.DefaultCommandTimeout;
			Point.DefaultCommandTimeout = _halfHourTimeout;

			// The file type is upper-cased, e.g. "log" becomes 'LOG', and one SHRINKFILE is built
			// per matching file.
			var query = $"select name from sys.database_files where type_desc = {Point.Scripter.quoteLiteral(fileType.ToUpperInvariant())}";

			var script = new List<string>();
			foreach (var reader in Point.__executeReader(query))
			{
				var file = reader.GetString(0);
				// Target 0 with TRUNCATEONLY releases only the free space at the end of the file,
				// without moving pages.
				script.Add($"DBCC SHRINKFILE ({Point.Scripter.quoteLiteral(file)} , 0, TRUNCATEONLY)");
			}

			Point.executeNativeSql(script, context);
			Point.DefaultCommandTimeout = timeout;
		}

		public override void FixUsersAndObjectsSchema(Action<ObjectInDifferentSchema> untransferrableListener, bool fixUserSchema = true)
		{
			List<CommandBase> script = new List<CommandBase>();
			if (fixUserSchema)
			{
				script.AddRange(
					from u in point.getUsersThatNeedSchemaFix("dbo")
					select new CmdMssqlAlterUser(u)
					{
						newDefaultSchema = "dbo"
					});
			}

			foreach (var obj in point.getObjectsInDifferentSchema("dbo"))
			{
				// An object moves to dbo only when dbo has no counterpart; otherwise it stays put
				// and goes to the listener.
				if (!obj.CounterPartExistsInDbo)
				{
					script.Add(new CmdAlterSchema(obj.Name, obj.Schema, "dbo"));
				}
				else
				{
					untransferrableListener(obj);
				}
			}

			// Uses its own context, whose observer answers every problem with Ignore, instead of
			// the base context.
			Point.executeCommands(script, new ExecutionContext(new IgnoreProblemsExecutionObserver()));
		}

		public override long GetDbSize()
		{
			// sys.master_files counts 8 KB pages, so pages * 8 * 1024 gives bytes: 1280 pages is
			// 10,485,760. A null result yields 0.
			var query = $"SUM(size) * 8. * 1024 FROM sys.master_files WHERE database_id = (SELECT database_id FROM sys.databases WHERE name = {Point.Scripter.quoteLiteral(Point.DbName)})";

			return point.selectScalar<long>(query, true).GetValueOrDefault();
		}

		/// <summary>
		/// When the type is left as Object, it is inferred from the value: int gives Int32 and bool
		/// gives Boolean; anything else, including null, becomes String.
		/// </summary>
		private class SPParam
		{
			public string FieldName { get; private set; }
			public object Value { get; private set; }
			private DbType FieldType { get; set; }
			private ParameterDirection Direction { get; set; }

			public SPParam(string fieldName, object value, DbType type = DbType.Object, ParameterDirection direction = ParameterDirection.Input)
			{
				FieldName = fieldName;
				Value = value;
				FieldType = type;
				Direction = direction;
				if (type == DbType.Object && value != null)
				{
					var valType = value.GetType();
					if (valType == typeof (int))
					{
						FieldType = DbType.Int32;
					}
					else if (valType == typeof (bool))
					{
						FieldType = DbType.Boolean;
					}
				}

				if (FieldType == DbType.Object)
				{
					FieldType = DbType.String;
				}
			}
		}
		
		public class IgnoreProblemsExecutionObserver : SimpleExecutionObserver
		{
			public override ActionOnException Problem(Exception ex)
			{
				return ActionOnException.Ignore;
			}
		}
	}
}
