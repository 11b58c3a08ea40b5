/*
 * Copies rows into a PostgreSQL table by running them as queries, with constraints switched off
 * during the save. BulkCopy hands off to SqlCopy, which picks the connection, and SqlCopyImpl
 * wraps the save in the constraint switch.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.PgSql.Commands;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Points.PgSql
{
	public class PgSqlTableAdapter : DbmsTableAdapter
	{
		private readonly PointPgSql point;
		public PgSqlTableAdapter(PointPgSql point, YaqlTable table, TableHeader th) : base(point, table, th) 
		{ 
			this.point = point;
		}

		public override int BulkCopy(IEnumerable<object[]> rows, bool mayLockTable, ExecutionContext executionContext, Action<int> transferObserver)
		{
			return this.SqlCopy(rows, mayLockTable, executionContext, transferObserver);
		}
		
		/// <summary>
		/// On an external connection the copy runs on this point itself. Otherwise a session is
		/// created for the copy and disposed when the block ends, and the session's own point
		/// carries every command.
		/// </summary>
		public override int SqlCopy(IEnumerable<object[]> rows, bool mayLockTable, ExecutionContext executionContext, Action<int> transferObserver)
		{
			int copied = 0;
			if (point.UsesExternalConnection)
				copied = SqlCopyImpl(rows, mayLockTable, executionContext, point);
			else
			{
				using DbmsSession session = point.createSession(true);
				PointDbmsBase sessionPoint = session.Point;
				copied = SqlCopyImpl(rows, mayLockTable, executionContext, sessionPoint);
			}

			return copied;
		}
		
		/// <summary>
		/// Constraints are switched back on in finally, so they are restored whether the save
		/// returns or throws. Any error is rethrown after passing through getExceptionWithInfo.
		/// </summary>
		private int SqlCopyImpl(IEnumerable<object[]> rows, bool mayLockTable, ExecutionContext executionContext, PointDbmsBase sessionPoint)
		{
			try
			{
				sessionPoint.executeSingleCommand(CmdSwitchConstraintsGlobal.Off, executionContext, false);
				return SaveTableAsQueries(sessionPoint, rows, executionContext, -1, mayLockTable);
			}
			catch (Exception ex)
			{
				throw getExceptionWithInfo(ex, executionContext);
			}
			finally
			{
				sessionPoint.executeSingleCommand(CmdSwitchConstraintsGlobal.On, executionContext, false);
			}
		}
	}
}
