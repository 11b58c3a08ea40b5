/*
 * Loads rows into a MySQL table in one of two ways. The native path writes the rows to a temporary
 * CSV file, runs the load statements from CmdLoadDataInfile, and then deletes the file. The SQL
 * path turns global constraint checks off, saves the rows as queries and turns the checks back on.
 * beforeDataImport and finallyOnDataImport bracket an import: keys are disabled and re-enabled
 * only when table locking is allowed, and autocommit is switched off and committed afterwards.
 * BulkCopy goes through the same path as SqlCopy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.FileSystem;
using JALMEFEN.DbServices.Points.MySql.Commands;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.DbServices.Points.MySql
{
	public class MySqlTableAdapter : DbmsTableAdapter
	{
		private readonly PointMySql point;
		public MySqlTableAdapter(PointMySql point, YaqlTable table, TableHeader th) : base(point, table, th) { this.point = point; }

		/// <summary>
		/// Runs only when locking is allowed. If commitImmediatelly is false, SET AUTOCOMMIT = 0 is
		/// sent first, so the imported rows stay uncommitted until the COMMIT in
		/// finallyOnDataImport.
		/// </summary>
		protected override void beforeDataImport(IDbCommand cmd, bool mayLockTable, bool commitImmediatelly)
		{
			if (!mayLockTable) return;
			string sql = "ALTER TABLE " + point.Scripter.quoteTable(TableName) + " DISABLE KEYS";
			cmd.CommandText = commitImmediatelly ? sql : "SET AUTOCOMMIT = 0; " + sql;
			cmd.ExecuteNonQuery();
		}
		protected override void finallyOnDataImport(IDbCommand cmd, bool mayLockTable)
		{
			// Also returns when the connection is no longer open, because no statement can be sent
			// on it. The keys stay disabled in that case.
			if (!mayLockTable || cmd.Connection.State != ConnectionState.Open) return;
			string sql = "ALTER TABLE " + point.Scripter.quoteTable(TableName) + " ENABLE KEYS";
			// COMMIT comes before autocommit is restored so that rows left pending by
			// beforeDataImport are saved. Keys are re-enabled last.
			cmd.CommandText = "COMMIT; SET AUTOCOMMIT = 1; " + sql;
			cmd.ExecuteNonQuery();
		}

		public override int SaveTableNativeImpl(TableHeader table, IEnumerable<object[]> rows, ExecutionContext context, int totalRows = -1, bool mayLockTable = false)
		{
			// The CSV goes into a "mySQLcsv" folder under the system temp path, in the Csv4Mysql
			// file format.
			var csvPoint = new PointFileSystem(Path.Combine(Path.GetTempPath(), "mySQLcsv"), FileFormat.Csv4Mysql);
			string csvFilePath = Path.Combine(csvPoint.folderPath, TableName + ".csv");

			var csvTable = csvPoint.GetTable(table.Name, FileMode.CreateNew);
			((FileTableAdapter) csvTable).ImposedHeader = table;
			int rowsWritten = csvTable.WriteRows(rows, false, null);
			// With no rows written, no load statement runs and 0 is returned.
			if (rowsWritten == 0)
				return 0;

			var loadQuery = new CmdLoadDataInfile
			{
				fileName       = csvFilePath.Replace(@"\",@"\\"),
				table          = table,
				serverIsLocal = point.isLocalConnection,
				SkipTimestamp = true
			};

			try
			{
				using (var dba = point.getAdapter(false))
				using (var cmd = dba.createCommand())
				{
					// getSQL can yield several statements. They run in order on the same command
					// and connection.
					foreach (var sql in loadQuery.getSQL(point.Scripter, null))
					{
						cmd.CommandText = sql;
						cmd.ExecuteNonQuery();
					}
				}
			}
			finally
			{
				// Runs whether or not the load statements succeeded, so the file never stays
				// behind.
				File.Delete(csvFilePath);
			}

			return rowsWritten;
		}
		public override int BulkCopy(IEnumerable<object[]> rows, bool mayLockTable, ExecutionContext executionContext, Action<int> transferObserver)
		{
			return SqlCopy(rows, mayLockTable, executionContext, transferObserver);
		}
		public override int SqlCopy(IEnumerable<object[]> rows, bool mayLockTable, ExecutionContext executionContext, Action<int> transferObserver)
		{
			int rowsCopied;
			// An external connection is used as it is. Otherwise a session is created for the copy
			// and disposed when it finishes.
			if (point.UsesExternalConnection)
			{
				rowsCopied = SqlCopyImpl(rows, mayLockTable, executionContext, point);
			}
			else
			{
				using (var session = point.createSession(true))
				{
					var sessionpoint = session.Point;
					rowsCopied = SqlCopyImpl(rows, mayLockTable, executionContext, sessionpoint);
				}
			}
			return rowsCopied;
		}

		private int SqlCopyImpl(IEnumerable<object[]> rows, bool mayLockTable, ExecutionContext context, PointDbmsBase sessionpoint)
		{
			try
			{
				// Constraint checks are switched off before the rows are saved. The finally block
				// switches them back on even when saving throws.
				sessionpoint.executeSingleCommand(CmdSwitchConstraintsGlobal.Off, context, false);
				return SaveTableAsQueries(sessionpoint, rows, context, -1, mayLockTable);
			}
			catch (Exception ex)
			{
				// The exception is rethrown wrapped with context information from
				// getExceptionWithInfo.
				throw getExceptionWithInfo(ex, context);
			}
			finally
			{
				sessionpoint.executeSingleCommand(CmdSwitchConstraintsGlobal.On, context, false);
			}
		}
	}
}
