/*
 * Wraps a database connection and, on top of it, builds and runs SQL for one table. DbAdapterBase
 * opens the connection only when a command is needed and gives every command the optional
 * transaction and the default timeout. It also tracks which session-state flags were applied since
 * the connection last opened, and it rolls back or closes only when it owns the connection.
 * DbmsSession hands such an adapter to a cloned point and forces its disposal at the end.
 * DbmsTableAdapter composes SELECT, COUNT and multi-row INSERT text through the point's scripter
 * and reads results through PointDbmsBase.selectTable or its own reader loop. It sends inserts in
 * batches, and the execution observer decides what happens when a batch fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Points.DbmsBase
{
    /// <summary>
    /// Base adapter; subclasses supply parameter creation and may override typed column reading and
    /// session-state application. Dispose is the only place the connection is closed, and only when
    /// isOurOwnConnection is set, so an adapter shared by a session survives the using blocks of
    /// individual calls.
    /// </summary>
    public abstract class DbAdapterBase : IDisposable
    {
        protected IDbConnection connection;
        /// <summary>
        /// The single open transaction, or null. createCommand attaches it to each new command, so
        /// commands created before beginTransaction do not take part in it.
        /// </summary>
        IDbTransaction transaction;
        /// <summary>
        /// When false, Dispose leaves both the connection and the transaction alone. createSession
        /// clears it, and DbmsSession.Dispose sets it back right before disposing.
        /// </summary>
        internal bool isOurOwnConnection;
        /// <summary>
        /// Copied onto each command by createCommand when set. PointDbmsBase.getAdapter always
        /// fills it and replaces a negative point value with 30.
        /// </summary>
        public int? DefaultCommandTimeout;
        /// <summary>
        /// Flags already sent on the current physical connection. It is reset whenever the
        /// connection opens from Closed or is closed by Dispose, because a new connection starts
        /// without them.
        /// </summary>
        SessionState _appliedSessionState;

        public abstract void AddParameter(IDbCommand command, string name, object value);

        protected DbAdapterBase(IDbConnection connection, bool ownHandle, IDbTransaction trans = null)
        {
            if (connection == null)
                throw new NullReferenceException("Connection parameter cannot be null");
            this.connection = connection;
            this.isOurOwnConnection = ownHandle;
            this.transaction = trans;
        }

        /// <summary>
        /// Opens the connection only from the Closed state and returns it. The applied flags are
        /// cleared first, since whatever ensureSessionState sent earlier belonged to the previous
        /// connection.
        /// </summary>
        protected IDbConnection getOpenConnection()
        {
            if (connection.State == ConnectionState.Closed)
            {
                _appliedSessionState = SessionState.Default;
                connection.Open();
            }
            return connection;
        }

        /// <summary>
        /// Every command the adapter hands out comes from here, so opening the connection, joining
        /// the transaction and the default timeout all happen in one place. CommandTimeout keeps
        /// the provider default when DefaultCommandTimeout is null.
        /// </summary>
        public IDbCommand createCommand()
        {
            var cmd = getOpenConnection().CreateCommand();
            if (transaction != null)
                cmd.Transaction = transaction;
            if (DefaultCommandTimeout != null)
                cmd.CommandTimeout = DefaultCommandTimeout.Value;
            return cmd;
        }

        /// <summary>
        /// Does nothing for a borrowed connection. For an owned one, any open transaction is rolled
        /// back before the close; that rollback cannot hit its no-transaction error because the
        /// null check runs first.
        /// </summary>
        public void Dispose()
        {
            if (transaction != null)
            {
                if (isOurOwnConnection)
                    rollbackTransaction(errorIfNoTransaction: true);
            }
            if (connection != null)
            {
                if (isOurOwnConnection)
                {
                    connection.Close();
                    _appliedSessionState = SessionState.Default;
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// The base version ignores dataType and returns the provider's value as is, DBNull
        /// included; subclasses can override it to convert by SQL type.
        /// </summary>
        public virtual object ReadColumn(IDataReader reader, SqlDbType dataType, int iColumn)
        {
            return reader.GetValue(iColumn);
        }

        /// <summary>
        /// Allows only one transaction per adapter: a second call before commit or rollback throws.
        /// The connection is opened first if it is closed.
        /// </summary>
        internal void beginTransaction()
        {
            if (transaction != null)
                throw new InvalidOperationException("Cannot begin transaction. There is already one open transaction on this connection.");
            transaction = getOpenConnection().BeginTransaction();
        }

        /// <summary>
        /// After Commit the transaction is disposed and the field cleared, so beginTransaction can
        /// start a new one. With errorIfNoTransaction false, a call without an open transaction
        /// does nothing.
        /// </summary>
        internal void commitTransaction(bool errorIfNoTransaction = true)
        {
            if (transaction == null)
            {
                if (errorIfNoTransaction)
                    throw new InvalidOperationException("Cannot commit transaction, because none is open");
                return;
            }
            transaction.Commit();
            transaction.Dispose();
            transaction = null;
        }

        /// <summary>
        /// Mirrors commitTransaction: it rolls back, disposes and clears the field, and throws only
        /// when asked to and no transaction is open.
        /// </summary>
        internal void rollbackTransaction(bool errorIfNoTransaction = true)
        {
            if (transaction == null)
            {
                if (errorIfNoTransaction)
                    throw new InvalidOperationException("Cannot rollback transaction, because none is open");
                return;
            }
            transaction.Rollback();
            transaction.Dispose();
            transaction = null;
        }

        internal bool isConnectionOpen()
        {
            return connection != null && connection.State == ConnectionState.Open;
        }

        /// <summary>
        /// Applies only the flags that are requested but not yet applied, then records them.
        /// Example: with A applied and A|B requested, state is B, so only B is sent and the applied
        /// set becomes A|B; a later request for A alone sends nothing. Flags are never removed
        /// here, only by a reopen or by Dispose.
        /// </summary>
        public virtual void ensureSessionState(SessionState sessionState)
        {
            var state = sessionState & ~_appliedSessionState;
            if (state != SessionState.Default)
            {
                applySessionState(state);
                _appliedSessionState |= state;
            }
        }

        /// <summary>
        /// Hook for subclasses to send the given flags to the server. The base sends nothing, yet
        /// ensureSessionState still marks the flags as applied.
        /// </summary>
        protected virtual void applySessionState(SessionState state) { }

        public static void CorrectCommand(IDbCommand cmd)
        {
            //Timeouts should not exceed 100 days (8640000 seconds). 2147483 seconds = 24,85 days. If a referenced executable will use milliseconds it will be equal to 49,7 days.            
            const int MAXCOMMANDTIMEOUTINSECONDS = 2147483;
            // Enforces only the upper bound; lower values, zero included, pass unchanged. Callers
            // run this right before execution, after assigning any timeout of their own.
            if (cmd.CommandTimeout > MAXCOMMANDTIMEOUTINSECONDS)
            {
                cmd.CommandTimeout = MAXCOMMANDTIMEOUTINSECONDS;
            }
        }
    }    

    /// <summary>
    /// Ties a cloned point to one adapter, so a group of calls shares one connection and one
    /// transaction. The point's own using blocks leave that adapter open because it is marked as
    /// not owned.
    /// </summary>
    public class DbmsSession : IDisposable
    {
        public readonly PointDbmsBase Point;
        DbAdapterBase Adapter;
        /// <summary>
        /// When true, the session shares an adapter it must not dispose. createSession sets it from
        /// the creating point's own flag, so a session made from a session point leaves the adapter
        /// to the outer session.
        /// </summary>
        bool BelongsToSession;

        public DbmsSession(PointDbmsBase point, DbAdapterBase adapter, bool belongsToSession = false)
        {
            this.Point = point;
            this.Adapter = adapter;
            this.BelongsToSession = belongsToSession;
        }

        public void Dispose()
        {
            // Ownership is restored just before Dispose so the adapter really rolls back an open
            // transaction and closes. Nulling the field makes a second Dispose do nothing.
            if (!BelongsToSession && Adapter != null)
            {
                Adapter.isOurOwnConnection = true;
                Adapter.Dispose();
                Adapter = null;
            }
        }

        /// <summary>
        /// Delegates to the shared adapter, so later calls made through Point run inside this
        /// transaction.
        /// </summary>
        public void beginTransaction()
        {
            Adapter.beginTransaction();
        }

        public void rollbackTransaction()
        {
            Adapter.rollbackTransaction(errorIfNoTransaction: true);
        }

        public void commitTransaction()
        {
            Adapter.commitTransaction(errorIfNoTransaction: true);
        }
    }

    /// <summary>
    /// Reads and writes one table of a point by generating SQL text. Subclasses supply the bulk and
    /// SQL copy strategies and may wrap imports with beforeDataImport and finallyOnDataImport.
    /// </summary>
    public abstract class DbmsTableAdapter : ITableAdapter
    {
        protected readonly PointDbmsBase uz;
        protected readonly YaqlTable table;
        protected readonly TableHeader header;
        /// <summary>
        /// Context for WriteRows; the first WriteRows call creates one when it is unset and keeps
        /// it for later calls.
        /// </summary>
        public ExecutionContext context;

        /// <summary>
        /// A batched INSERT is sent once it holds BATCH_SIZE rows or once its text length plus
        /// binary length reaches QUERY_MAX_SIZE. QUERY_TIMEOUT is in seconds and is scaled by the
        /// context's TimeoutMultiplier.
        /// </summary>
        const int BATCH_SIZE = 1000;
        const int QUERY_MAX_SIZE = 65536;
        const int QUERY_TIMEOUT = 3000;

        protected DbmsTableAdapter(PointDbmsBase point, YaqlTable table, TableHeader th)
        {
            this.uz = point;
            this.table = table;
            this.header = th;
        }

        public abstract int BulkCopy(IEnumerable<object[]> rows, bool mayLockTable, ExecutionContext executionContext, Action<int> transferObserver);
        public abstract int SqlCopy(IEnumerable<object[]> rows, bool mayLockTable, ExecutionContext executionContext, Action<int> transferObserver);

        /// <summary>
        /// Returns a lazy sequence: no SQL runs until enumeration, and the connection stays open
        /// until enumeration ends. The DistributedCache table, matched ignoring case, keeps the
        /// case of its quoted column names. Values are typed by header.Columns position, also when
        /// a projection is given.
        /// </summary>
        public IEnumerable<object[]> ReadRows(YaqlCondition where, Dictionary<string, object> required = null, IEnumerable<YaqlScalar> projection = null)
        {
            var sqlOptions = new SqlGenerationOptions(required) { IgnoreAlias = true };
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat("SELECT ");
            bool isDistributedCache = string.Compare(this.TableName, "DistributedCache", true) == 0;
            if (projection == null)
            {
                if (isDistributedCache)
                {
                    sb.AppendJoinedByComma(header.Columns, c => uz.Scripter.quoteColumnKeepCase(c.Name));
                }
                else
                {
                    sb.AppendJoinedByComma(header.Columns, c => uz.Scripter.quoteColumn(c.Name));
                }
            }
            else
            {
                sb.AppendJoinedByComma(projection, p => p.ToSql(uz.Scripter, sqlOptions));
            }
            sb.Append(" FROM ").Append(table.ToSql(uz.Scripter));
            if (where != null)
                sb.Append(" WHERE ").Append(where.ToSql(uz.Scripter, sqlOptions));
            var orderSuggest = header.Indices.FirstOrDefault(h => h.IsPrimaryKey); //a simpliest way to have equal order in Read and ReadParallel
            // Without a primary key no ORDER BY is added, and the server chooses the row order.
            if (orderSuggest != null)
            {
                if (isDistributedCache)
                {
                    sb.Append(" ORDER BY ")
                    .AppendJoinedByComma(orderSuggest.Columns.Select(c => uz.Scripter.quoteColumnKeepCase(c.Name)));
                }
                else
                {
                    sb.Append(" ORDER BY ")
                    .AppendJoinedByComma(orderSuggest.Columns.Select(c => uz.Scripter.quoteColumn(c.Name)));
                }
            }
            return uz.selectTable(sb.ToString(), header.Columns);
        }

        /// <summary>
        /// Chooses the strategy by UseNativeImport: BulkCopy when it is set, SqlCopy otherwise.
        /// exclusiveWrite is passed on as mayLockTable.
        /// </summary>
        public int WriteRows(IEnumerable<object[]> rows, bool exclusiveWrite = false, Action<int> transferObserver = null)
        {
            context = context ?? new ExecutionContext();
            if (!UseNativeImport)
            {
                return SqlCopy(rows, exclusiveWrite, context, transferObserver);
            }
            return BulkCopy(rows, exclusiveWrite, context, transferObserver);
        }

        /// <summary>
        /// Materializes all rows into one CmdInsertBatch and runs it as a single command through
        /// the point, with duplicate and identity skipping as requested. Unlike the other overload,
        /// it does not store a newly created context.
        /// </summary>
        public int WriteRows(IEnumerable<object[]> rows, bool exclusivelly, Action<int> transferObserver, bool ignoreDuplicates, bool skipIdentity)
        {
            var cmdBase = new CmdInsertBatch(header, rows.ToList()) { SkipDuplicates = ignoreDuplicates, SkipIdentityColumns = skipIdentity };
            return uz.executeSingleCommand(cmdBase, context ?? new ExecutionContext(), false);
        }

        public string TableName { get { return header.Name; } }
        public TableHeader Header { get { return header; } }
        public bool AppendMode { get; set; }

        public void SetIncomingDataColumns(List<TableColumn> columns)
        {
        }

        public IEnumerable<object[]> ReadTableRows(string tableName, List<TableColumn> columns, YaqlCondition where = null, Dictionary<string, object> required = null)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat("SELECT ");
            for (int c = 0; c < columns.Count; c++)
            {
                if (c > 0)
                    sb.Append(", ");
                sb.Append(uz.Scripter.quoteColumn(columns[c].Name));
            }
            sb.Append(" FROM ").Append(uz.Scripter.quoteTable(tableName));
            if (where != null)
                sb.Append(" WHERE ").Append(where.ToSql(uz.Scripter, new SqlGenerationOptions(required)));
            return uz.selectTable(sb.ToString(), columns);
        }

        public bool UseNativeImport { get; set; }

        /// <summary>
        /// The text starts without SELECT because maybePrependSelect in selectScalar adds it,
        /// giving "SELECT COUNT(*) FROM t". A null scalar result becomes -1.
        /// </summary>
        public int CountRows(YaqlCondition where = null, Dictionary<string, object> requiredValues = null)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(" COUNT(*) FROM ").Append(table.ToSql(uz.Scripter, null));
            if (where != null)
                sb.Append(" WHERE ").Append(where.ToSql(uz.Scripter));
            return (int?)uz.selectScalar<int>(sb.ToString(), false) ?? -1;
        }

        /// <summary>
        /// Lazy like ReadRows. Column 0 is the count, read as Int; each following column is read
        /// with the SQL type derived from the expected type of its group expression. Example: two
        /// group columns give FieldCount 3 and cntCols 2, so each row holds the count and then the
        /// two group values.
        /// </summary>
        public IEnumerable<object[]> CountRows(List<YaqlScalar> groupColumns, YaqlCondition where = null, Dictionary<string, object> requiredValues = null)
        {
            var sqlOptions = new SqlGenerationOptions(requiredValues) { IgnoreAlias = true };
            int cntGroupby = groupColumns == null ? 0 : groupColumns.Count;
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat("SELECT COUNT(*)");
            if (cntGroupby > 0)
            {
                sb.Append(", ");
                sb.AppendJoinedByComma(groupColumns, c => c.ToSql(uz.Scripter, sqlOptions));
            }
            sb.Append(" FROM ").AppendFormat(table.ToSql(uz.Scripter));
            if (where != null)
                sb.Append(" WHERE ").Append(where.ToSql(uz.Scripter));
            if (cntGroupby > 0)
            {
                sb.Append(" GROUP BY ");
                sb.AppendJoinedByComma(groupColumns, c => c.ToSql(uz.Scripter, sqlOptions));
            }
            // getAdapter(false) keeps the database selected. The using blocks stay open across
            // yields and close when enumeration ends or the enumerator is disposed.
            using (var connector = uz.getAdapter(false))
            {
                using (var cmd = connector.createCommand())
                {
                    cmd.CommandText = sb.ToString();
                    DbAdapterBase.CorrectCommand(cmd);
                    using (var dr = cmd.ExecuteReader())
                    {
                        int cntCols = dr.FieldCount - 1;
                        while (dr.Read())
                        {
                            var row = new object[cntCols + 1];
                            row[0] = uz.readColumnInDataReader(dr, SqlDbType.Int, 0);
                            for (int c = 1; c <= cntCols; c++)
                            {
                                row[c] = uz.readColumnInDataReader(dr, getDbTypeFromTypeCode(groupColumns[c - 1].GetExpectedType()), c);
                            }
                            yield return row;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the listed SQL types to a TypeCode and returns TypeCode.Empty for any other, such
        /// as Bit or Decimal. TinyInt maps to SByte and UniqueIdentifier to Object.
        /// </summary>
        public static TypeCode getTypeCodeFromDbType(SqlDbType dbType)
        {
            switch (dbType)
            {
                case SqlDbType.NChar:
                case SqlDbType.Char:
                case SqlDbType.NVarChar:
                case SqlDbType.VarChar:
                case SqlDbType.Text:
                    return TypeCode.String;
                case SqlDbType.TinyInt:
                    return TypeCode.SByte;
                case SqlDbType.SmallInt:
                    return TypeCode.Int16;
                case SqlDbType.Int:
                    return TypeCode.Int32;
                case SqlDbType.BigInt:
                    return TypeCode.Int64;
                case SqlDbType.UniqueIdentifier:
                    return TypeCode.Object;
                case SqlDbType.Date:
                case SqlDbType.DateTime:
                case SqlDbType.DateTime2:
                case SqlDbType.DateTimeOffset:
                    return TypeCode.DateTime;
            }
            return TypeCode.Empty;
        }

        /// <summary>
        /// Every TypeCode member is handled, so the final throw is reached only for values outside
        /// the enum; Empty and DBNull throw explicitly. Unsigned codes map to the signed SQL type
        /// of the same width, and Object maps to UniqueIdentifier. CountRows and
        /// PointDbmsBase.selectVector rely on it.
        /// </summary>
        public static SqlDbType getDbTypeFromTypeCode(TypeCode tc)
        {
            switch (tc)
            {
                case TypeCode.Boolean:
                    return SqlDbType.Bit;
                case TypeCode.DateTime:
                    return SqlDbType.DateTime;
                case TypeCode.Byte:
                    return SqlDbType.TinyInt;
                case TypeCode.Char:
                    return SqlDbType.NChar;
                case TypeCode.DBNull:
                    throw new InvalidOperationException("Cannot derive from DBNull");
                case TypeCode.Decimal:
                    return SqlDbType.Decimal;
                case TypeCode.Double:
                    return SqlDbType.Real;
                case TypeCode.Empty:
                    throw new InvalidOperationException("Cannot derive from Empty");
                case TypeCode.Int16:
                    return SqlDbType.SmallInt;
                case TypeCode.Int32:
                    return SqlDbType.Int;
                case TypeCode.Int64:
                    return SqlDbType.BigInt;
                case TypeCode.Object:
                    return SqlDbType.UniqueIdentifier;
                case TypeCode.SByte:
                    return SqlDbType.TinyInt;
                case TypeCode.Single:
                    return SqlDbType.Float;
                case TypeCode.String:
                    return SqlDbType.NVarChar;
                case TypeCode.UInt16:
                    return SqlDbType.SmallInt;
                case TypeCode.UInt32:
                    return SqlDbType.Int;
                case TypeCode.UInt64:
                    return SqlDbType.BigInt;
            }
            throw new InvalidOperationException("Cannot derive from " + tc);
        }

        protected object[] transformOutcomingRow(object[] row, List<TableColumn> columns)
        {
            return row;
        }

        /// <summary>
        /// Runs with no known total and no table lock. Subclasses override SaveTableNativeImpl,
        /// whose base version falls back to batched INSERT statements.
        /// </summary>
        public int SaveTableNative(TableHeader header, IEnumerable<object[]> rows, ExecutionContext context)
        {
            return SaveTableNativeImpl(header, rows, context);
        }

        public virtual int SaveTableNativeImpl(TableHeader header, IEnumerable<object[]> rows, ExecutionContext context, int totalRows = -1, bool mayLockTable = false)
        {
            return SaveTableAsQueries(uz, rows, context, totalRows, mayLockTable);
        }

        /// <summary>
        /// Writes rows as multi-row INSERT statements on one adapter and one command. Rows are
        /// added as VALUES tuples until the row or size limit is reached, and then sent; for
        /// example, 2500 small rows are sent as inserts of 1000, 1000 and 500 rows. Returns the
        /// number of rows taken from the input, which is counted also in simulation mode, where
        /// nothing is executed.
        /// </summary>
        protected int SaveTableAsQueries(PointDbmsBase sessionPoint, IEnumerable<object[]> rows, ExecutionContext context, int totalRows = -1, bool mayLockTable = false)
        {
            int iRow = 0;
            using (var adapter = sessionPoint.getAdapter(false))
            {
                using (var cmd = adapter.createCommand())
                {
                    Stopwatch sw = new Stopwatch();
                    try
                    {
                        // With a multiplier of 2 this gives 6000 seconds.
                        cmd.CommandTimeout = QUERY_TIMEOUT * context.TimeoutMultiplier;
                        // beforeDataImport and finallyOnDataImport form a pair: the finally block
                        // runs the second even when an insert throws.
                        beforeDataImport(cmd, mayLockTable, false);
                        // Sends one batch. It returns false on AbortSilently, returns true
                        // otherwise and throws on AbortRethrow; RepeatQuery and RepeatCommand
                        // resend the same SQL and parameters. Progress is iRow divided by
                        // totalRows at the moment of sending.
                        Func<CmdInsertBatch, string, bool> executeInsert = (CmdInsertBatch cmdInsert, string sql) =>
                        {
                            context.EventsObserver.Progress(TableName, iRow / (float)totalRows);
                            context.EventsObserver.BeforeSqlExecution(sql, cmdInsert);
                            while (true)
                            {
                                try
                                {
                                    if (!sessionPoint.IsSimulation)
                                    {
                                        // Parameters are rebuilt from the batch on each attempt,
                                        // so a repeat does not add them twice.
                                        cmd.Parameters.Clear();
                                        for (int p = 0; p < cmdInsert.parameters.Count; p++)
                                        {
                                            adapter.AddParameter(cmd, "@p" + p.ToString(), cmdInsert.parameters[p]);
                                        }
                                        cmd.CommandText = sql;
                                        DbAdapterBase.CorrectCommand(cmd);
                                        sw.Restart();
                                        int cntRows = cmd.ExecuteNonQuery();
                                        sw.Stop();
                                        // Dividing ticks by Stopwatch.Frequency gives seconds
                                        // whatever the timer resolution.
                                        double secondSpent = sw.ElapsedTicks / (double)Stopwatch.Frequency;
                                        context.EventsObserver.AfterSqlExecution(cmdInsert, iRow, sql, cntRows, secondSpent);
                                    }
                                    break;
                                }
                                catch (System.Data.Common.DbException exception)
                                {
                                    if (sw.IsRunning)
                                    {
                                        sw.Stop();
                                    }
                                    double secondSpent = sw.ElapsedTicks / (double)Stopwatch.Frequency;
                                    // ScriptAt offsets the source position by iRow, the number of
                                    // rows processed so far; RelatedCommand is left null for these
                                    // generated batches.
                                    var cmdEx = new ScriptExecutionException(exception, cmd.CommandText) { ScriptAt = context.SourceFile.AddLines(iRow), RelatedCommand = null, SecondsElapsed = secondSpent, DbName = uz.DbName, DbHost = uz.DbHost };
                                    switch (context.EventsObserver.Problem(cmdEx))
                                    {
                                        case ActionOnException.AbortRethrow:
                                            throw cmdEx;
                                        case ActionOnException.AbortSilently:
                                            return false;
                                        case ActionOnException.SkipToNextQuery:
                                            return true;
                                        case ActionOnException.RepeatQuery:
                                        case ActionOnException.RepeatCommand:
                                            continue;
                                    }
                                    break;
                                }
                            }
                            return true;
                        };
                        var scripter = sessionPoint.Scripter;
                        int cntRowsInSet = 0;
                        CmdInsertBatch cmdInsertBatch = null;
                        // Both filters keep the columns the scripter does not
                        // skip. They must stay identical so that the column list and every VALUES
                        // tuple line up.
                        Func<TableColumn, bool> keepColumn = col => !scripter.skipColumnForInsert(col);
                        Func<object, TableColumn, bool> keepValue = (cell, col) => !scripter.skipColumnForInsert(col);
                        var sb = new StringBuilder();
                        foreach (object[] row in rows)
                        {
                            // Each batch starts with a fresh CmdInsertBatch, so its parameters and
                            // binary length count from zero. The INSERT header lists only the kept
                            // columns.
                            if (cntRowsInSet == 0)
                            {
                                cmdInsertBatch = new CmdInsertBatch(header);
                                sb.Clear();
                                sb.AppendFormat("INSERT INTO {0} (", scripter.quoteTable(this.TableName));
                                sb.AppendJoinedByComma(header.Columns.Where(keepColumn), col => scripter.quoteColumn(col.Name));
                                sb.Append(") VALUES ");
                            }
                            else
                            {
                                sb.Append(", ");
                            }
                            sb.Append("(");
                            // writeValueToQuery receives the current batch's parameter list, and
                            // executeInsert later binds that list as @p0 upward.
                            sb.AppendJoinedByComma(row, header.Columns, (cell, col, cellSql) => sessionPoint.Scripter.writeValueToQuery(cellSql, col.Type, cell, cmdInsertBatch.parameters), keepValue);
                            sb.Append(")");
                            iRow++;
                            cntRowsInSet++;
                            // The check adds the batch's binaryDataLength to the text length, so a
                            // batch can be sent before it reaches 1000 rows.
                            if (cntRowsInSet >= BATCH_SIZE || sb.Length + cmdInsertBatch.binaryDataLength >= QUERY_MAX_SIZE)
                            {
                                executeInsert(cmdInsertBatch, sb.ToString());
                                cntRowsInSet = 0;
                            }
                        }
                        // Sends the last partial batch. With no input rows nothing is sent and 0
                        // is returned.
                        if (cntRowsInSet > 0)
                        {
                            executeInsert(cmdInsertBatch, sb.ToString());
                        }
                    }
                    finally
                    {
                        finallyOnDataImport(cmd, mayLockTable);
                    }
                }
            }
            return iRow;
        }

        protected virtual void beforeDataImport(IDbCommand cmd, bool mayLockTable, bool commitImmediatelly)
        { }

        protected virtual void finallyOnDataImport(IDbCommand cmd, bool mayLockTable)
        { }

        /// <summary>
        /// Keeps the original exception as the inner one and appends the table name, source file
        /// name and line number to its message.
        /// </summary>
        protected Exception getExceptionWithInfo(Exception exception, ExecutionContext context)
        {
            return new Exception(string.Format("{0} Table name: {1}. File name: {2}. Line number: {3}.", exception.Message, this.TableName, context.SourceFile.fileName, context.SourceFile.lineNumber), exception);
        }
    }
}
