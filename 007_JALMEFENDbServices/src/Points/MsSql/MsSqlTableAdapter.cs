/*
 * Loads rows into an SQL Server table by one of two routes. BulkCopy splits the rows into
 * memory-capped DataTable batches and streams each one through SqlBulkCopy on a connection taken
 * from the point. SqlCopy instead writes the rows as queries through SaveTableAsQueries, with
 * identity insert and constraint switching wrapped around the load. Both routes rethrow any
 * failure after passing it, with the execution context, through getExceptionWithInfo.
 */
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MsSql.Commands;
using JALMEFEN.DbServices.QueryObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Points.MsSql
{
    public class MsSqlTableAdapter : DbmsTableAdapter
    {
        private readonly PointMsSqlServer point;
        /// <summary>
        /// 64 MiB (64 * 1024 * 1024), passed to CreateMsDataTable as its memory cap alongside the
        /// 10000-row batch size.
        /// </summary>
        private const int MAX_MEMORY_TO_ALLOCATE = 67108864;

        public MsSqlTableAdapter(PointMsSqlServer point, YaqlTable table, TableHeader th)
            : base(point, table, th)
        {
            this.point = point;
        }

        public override int BulkCopy(IEnumerable<Object[]> rows, bool mayLockTable, ExecutionContext executionContext, Action<int> transferObserver)
        {
            try
            {
                using (var cnn = point.__giveAwayOpenConnection())
                {
                    // KeepIdentity makes the server store the identity values supplied in the rows
                    // instead of generating new ones; TableLock is added only when the caller
                    // allows locking.
                    var bulkCopyOptions = SqlBulkCopyOptions.KeepIdentity;
                    if (mayLockTable)
                        bulkCopyOptions |= SqlBulkCopyOptions.TableLock;
                    var bulkCopy = new SqlBulkCopy(cnn, bulkCopyOptions, null)
                        {
                            BulkCopyTimeout = 1000,
                            DestinationTableName = $"{point.SchemaName}.{this.TableName}"
                        };

                    var transferIndex = 0;
                    var dataTables = PxDataRows.CreateMsDataTable(this.TableName, this.header.Columns, rows, 10000, MAX_MEMORY_TO_ALLOCATE);
                    foreach (var dataTable in dataTables)
                    {
                        // Progress is reported before each batch except the first, as batches done
                        // times 10000. Before the third table, for example, the observer receives
                        // 20000.
                        if (transferIndex > 0 && transferObserver != null)
                            transferObserver(transferIndex * 10000);

                        bulkCopy.WriteToServer(dataTable);
                        transferIndex++;
                    }
                }
            }
            catch (Exception ex)
            {
                throw getExceptionWithInfo(ex, executionContext);
            }

            // Bulk copy reports no row count, so -1 is returned.
            return -1;
        }

        public override int SqlCopy(IEnumerable<object[]> rows, bool mayLockTable, ExecutionContext executionContext, Action<int> transferObserver)
        {
            var hasIdentity = this.header.Columns.Any(c => c.Identity);

            var result = 0;
            // A point on an external connection is used directly. Otherwise a session is opened
            // and its point is used, and the session is disposed once the copy ends.
            if (point.UsesExternalConnection)
            {
                result = this.SqlCopyImpl(rows, mayLockTable, executionContext, hasIdentity, point);
            }
            else
            {
                using (var session = point.createSession(false))
                {
                    PointDbmsBase sessionPoint = session.Point;

                    result = this.SqlCopyImpl(rows, mayLockTable, executionContext, hasIdentity, sessionPoint);
                }
            }
            return result;
        }

        private int SqlCopyImpl(IEnumerable<object[]> rows, bool mayLockTable, ExecutionContext context, bool hasIdentity, PointDbmsBase sessionPoint)
        {
            try
            {
                // Identity insert is turned on only for tables with an identity column, so
                // explicit values can be written to it.
                if (hasIdentity)
                    sessionPoint.executeSingleCommand(new CmdIdentityInsert(true) { TableName = this.TableName }, context, false);

                sessionPoint.executeSingleCommand(new CmdSwitchConstraintsOnTable { TableName = this.TableName, Enable = false }, context, false);

                return this.SaveTableAsQueries(sessionPoint, rows, context, -1, mayLockTable);
            }
            catch (Exception ex)
            {
                throw this.getExceptionWithInfo(ex, context);
            }
            finally
            {
                // Runs even when saving throws, restoring identity insert and re-enabling
                // constraints before the wrapped exception propagates.
                if (hasIdentity)
                    sessionPoint.executeSingleCommand(new CmdIdentityInsert(false) { TableName = this.TableName }, context, false);

                sessionPoint.executeSingleCommand(new CmdSwitchConstraintsOnTable { TableName = this.TableName, Enable = true }, context, false);
            }
        }
    }
}
