/*
 * Base for a DBMS endpoint. It hands out adapters from a real or simulated factory, runs commands
 * through their executors on one adapter per call, and offers scalar, table and vector queries
 * that read typed values through readColumnInDataReader. createSession clones the point so that
 * every later call reuses one unowned adapter, and with it one connection and transaction. Company
 * headers are loaded from the Company table, optionally through a lazily filled cache that any
 * write command on Company discards. Database versions, the DBMS version, the lock status and name
 * lists come from dedicated scripter queries.
 */
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.DbReports;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;
using JALMEFEN.DbServices.Points.DbmsBase.Simulation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using CommandType = JALMEFEN.DbServices.Commands.CommandType;

namespace JALMEFEN.DbServices.Points.DbmsBase;

public abstract class PointDbmsBase : Point
{
  /// <summary>
  /// Lazy, so the existence check runs at most once per point, on the first DatabaseExists call
  /// without a name. Clones made by createSession share the same Lazy.
  /// </summary>
  protected readonly Lazy<bool> databaseExists;
  public virtual string DbSchema { get; } = "";
  

  public abstract string DbName { get; }

  public abstract string DbHost { get; }

  /// <summary>
  /// The bool asks for an adapter without the database selected. A session point replaces this
  /// factory with one that always returns its shared adapter.
  /// </summary>
  protected Func<bool, DbAdapterBase> realAdaperFactory;

  protected Func<bool, SimulatedDbAdapter> simAdaperFactory;

  /// <summary>
  /// Seconds allowed for long scalar, table and vector reads.
  /// </summary>
  public const int HourAndAHalf = 90 * 60;
  /// <summary>
  /// Number of commands per adapter in executeCommandsBatch.
  /// </summary>
  public const int DefaultCommandCountInOneSession = 2000;


  /// <summary>
  /// Each call creates a new adapter through the factory that matches the current IsSimulation
  /// value, and sets its default timeout, replacing a negative point value with 30.
  /// </summary>
  internal DbAdapterBase getAdapter(bool withoutDb = false)
  {
    var adapter = IsSimulation ? simAdaperFactory(withoutDb) : realAdaperFactory(withoutDb);
    adapter.DefaultCommandTimeout = DefaultCommandTimeout >= 0 ? DefaultCommandTimeout : 30;
    return adapter;
  }

  public abstract SchemaTransformerBase SchemaTransformer { get; }

  /// <summary>Creates the YaqlTable object to manipulate the given table.
  /// The object is further converted in the data transferring subroutines</summary>
  public abstract ITableAdapter createTableAdapter(YaqlTable table, TableHeader th);

  public ITableAdapter GetTable(string tableName, FileMode mode = FileMode.Open)
  {
    return createTableAdapter(new YaqlSchemaTable(tableName), Schema.GetTable(tableName));
  }

  public abstract SqlScripterBase Scripter { get; }

  protected abstract SqlScripterBase ScripterGeneric { get; }


  public abstract SchemaReaderBase SchemaReader { get; }

  protected abstract bool isDatabaseCreated(string name = null);


  public abstract object readColumnInDataReader(IDataReader dr, SqlDbType dataType, int i);

  public abstract bool isDbmsFullTextCapable();

  public abstract ValrirexDbKeeperBase getDbKeeper();

  public abstract bool CanCreatePartitions();

  public abstract DbmsPlatform Platform { get; }

  public abstract bool IsCorrectSQLServerVersion();
  public abstract bool IsTransactionIsolationModeCorrect();
  public abstract bool IsServerSettingCorrect();
  /// <summary>
  /// Seconds; DefaultExecutor scales it, and the Schema getter passes it to SchemaReader.Cache.
  /// </summary>
  public int DefaultCommandTimeout = 30;

  public bool IsSimulation { get; set; }

  /// <summary>
  /// Set for a point that wraps an externally managed connection; createSession refuses such
  /// points.
  /// </summary>
  public readonly bool UsesExternalConnection = false;

  /// <summary>
  /// Set only on the clones made by createSession. It is passed to DbmsSession, so a session made
  /// from a session point does not dispose the shared adapter.
  /// </summary>
  private bool BelongsToSession = false;

  private readonly Lazy<(Version VersionValue, string VersionLabel)> dbmsVersion;

  /// <summary>
  /// Marked volatile because InvalidateCompaniesCache swaps the whole object; a reader keeps using
  /// the instance it read, with that instance's loaded or pending lists.
  /// </summary>
  private volatile CompaniesCache _companiesCache;

  public bool EnableCompaniesCache { get; }

  protected PointDbmsBase(bool isExternalConnection = false, bool enableCompaniesCache = false) : base()
  {
    IsSimulation = false;
    UsesExternalConnection = isExternalConnection;
    EnableCompaniesCache = enableCompaniesCache;
    _companiesCache = new CompaniesCache(this);
    databaseExists = new Lazy<bool>(() => isDatabaseCreated());
    dbmsVersion = new Lazy<(Version VersionValue, string VersionLabel)>(getDbmsVersionImpl);
  }

  /// <summary>
  /// A null name uses this point's cached result; a given name is checked again on every call.
  /// </summary>
  public bool DatabaseExists(string dbName = null)
  {
    return dbName == null? databaseExists.Value: isDatabaseCreated(dbName);
  }

  /// <summary>
  /// Fills Versions only once per cached schema object. An empty version list is replaced by one
  /// default DataVersion, so later readers see a list that is neither null nor empty.
  /// </summary>
  public IDataSchema Schema
  {
    get
    {
      var ret = SchemaReader.Cache(DefaultCommandTimeout);
      if (ret.Versions == null)
      {
        var vers = getDataVersions();
        ret.Versions = vers.FirstOrDefault() != null ? vers : new List<DataVersion> { new DataVersion() };
      }
      return ret;
    }
  }

  /// <summary>
  /// The clone shares every field with this point except the adapter factory and BelongsToSession.
  /// The adapter is created before the factory is replaced, so it comes from this point's factory
  /// with the database selected; marking it as not owned keeps every using block on the clone from
  /// closing it. Import preparation, when requested, runs once on that adapter.
  /// </summary>
  public DbmsSession createSession(bool forDataImport = false) {

    if (UsesExternalConnection)
    {
      throw new InvalidOperationException("This point wraps an externally managed connection. All the actions are already performed in a single session and transaction (if the latter is open)");
    }

    var newPoint = MemberwiseClone() as PointDbmsBase;
    newPoint.BelongsToSession = true;
    var conn = getAdapter();
    if (forDataImport)
    {
      prepareToImportData(conn);
    }
    conn.isOurOwnConnection = false;

    // All other properties can and should be shared:
    newPoint.realAdaperFactory = b => conn;

    return new DbmsSession(newPoint, conn, BelongsToSession);
  }

  /// <summary>
  /// Each string becomes one batch numbered by its position, so three strings get 1, 2 and 3. The
  /// success flag returned by the list overload is discarded.
  /// </summary>
  public void executeNativeSql(List<string> queries, ExecutionContext context)
  {
    var iLine = 1; // count from 1 as SQL Server does
    var batches = queries.Select(line => new ScriptBatch(line, iLine++)).ToList();

    executeNativeSql(batches, context);
  }

  /// <summary>
  /// All batches share one adapter, so the session state and the connection persist between them.
  /// It stops at the first batch whose executor returns null and returns false. SourceFile is set
  /// for each batch, so error positions point into that batch's source.
  /// </summary>
  public bool executeNativeSql(List<ScriptBatch> queries, ExecutionContext context)
  {
    var totCount = queries.Count;

    using (var db = getAdapter())
    {
      db.ensureSessionState(context.RequiredConditions);

      for (var i = 0; i < totCount; i++)
      {
        var batch = queries[i];
        var cmd = new CmdPredefinedBatch(batch, "Platform-specific commands");

        context.EventsObserver.Progress(cmd.ToString(), (float)i / totCount);
        context.SourceFile = batch.Source;

        var succeed = new DefaultExecutor<CmdPredefinedBatch>(this, cmd, context).Execute(db.createCommand);
        if (succeed == null)
          return false;
      }
    }

    return true;
  }

  /// <summary>
  /// Single-batch form for callers that track their own position; iBatch and cnt only feed the
  /// progress value.
  /// </summary>
  public bool executeNativeSql(ScriptBatch batch, int iBatch, int cnt, ExecutionContext context)
  {
    using (var db = getAdapter())
    {
      db.ensureSessionState(context.RequiredConditions);

      var command = new CmdPredefinedBatch(batch, null) { Description = batch.DisplayName };

      context.EventsObserver.Progress(command.ToString(), (float)iBatch / cnt);
      context.SourceFile = batch.Source;

      var result = new DefaultExecutor<CmdPredefinedBatch>(this, command, context).Execute(db.createCommand);

      return result != null;
    }
  }

  /// <summary>
  /// Splits the list into chunks of DefaultCommandCountInOneSession, and each chunk runs on its own
  /// adapter. For example, 4500 commands give chunks starting at 0, 2000 and 4000.
  /// </summary>
  public void executeCommandsBatch(List<CommandBase> commands, ExecutionContext context, bool withoutUsingDb = false)
  {
    var batchSize = DefaultCommandCountInOneSession;
    for (var iStart = 0; iStart <= commands.Count; iStart += batchSize)
    {
      var batch = commands.Skip(iStart).Take(batchSize);
      this.executeCommands(batch, context, withoutUsingDb);
    }
  }

  /// <summary>
  /// Incompatible commands are reported as warnings and skipped. onCommandExecuted runs after each
  /// executed command, also after one that returned null; the remaining commands are then dropped.
  /// </summary>
  public void executeCommands(IEnumerable<CommandBase> commands, ExecutionContext context, bool withoutUsingDb = false)
  {
    int? res = null;

    using (var db = getAdapter(withoutUsingDb))
    {
      db.ensureSessionState(context.RequiredConditions);

      foreach (var cmd in commands)
      {
        if (!cmd.CanBeExecutedBy(this))
        {
          context.EventsObserver.Warning(new Exception("[incompatible] " + cmd));
          continue;
        }

        res = cmd.CreateExecutor(this, context).Execute(db.createCommand);

        onCommandExecuted(cmd, context.EventsObserver);

        if (res == null)
          break; // Exception/Error has happened. Abort the batch!
      }
    }
  }

  /// <summary>
  /// Returns int.MinValue for an incompatible command, 0 when the executor returned null, and the
  /// executor's result otherwise. Database-invariant commands get an adapter without the database
  /// selected. onCommandExecuted runs after the adapter has been disposed.
  /// </summary>
  public int executeSingleCommand(CommandBase cmdBase, ExecutionContext context, bool forceDbInvariant = false)
  {
    var dbInvariant = cmdBase.isDatabaseInvariant() || forceDbInvariant;

    int? res = null;

    if (!cmdBase.CanBeExecutedBy(this))
    {
      context.EventsObserver.Warning(new Exception("[incompatible] " + cmdBase));
      return int.MinValue;
    }

    using (var db = getAdapter(dbInvariant))
    {
      db.ensureSessionState(context.RequiredConditions);

      context.EventsObserver.Progress(cmdBase.ToString(), 1);
      res = cmdBase.CreateExecutor(this, context).Execute(db.createCommand);
    }
    onCommandExecuted(cmdBase, context.EventsObserver);
    return res.GetValueOrDefault();
  }

  /// <summary> Tells if the given databse has those server settings, that are intended for its effective work.
  /// Other words, this is to know if the database needs a single call of SetCorrectDatabseSettings()</summary>
  public virtual bool IsDatabaseHasCorrectSettings()
  {
    return IsTransactionIsolationModeCorrect();
  }

  /// <summary> Tells if the database settings are controlleble, but non-trivial.
  /// If so, the single call of SetCorrectDatabseSettings() is required to workaround the problems.
  /// If the setting are uncontrollable, no such call is to be issued, so NOP.
  /// If the settigns are inherently correct, there is no need to call SetCorrectDatabseSettings().</summary>
  public virtual bool IsDatabaseNeedsSetsCorrectSettings()
  {
    return false;
  }

  /// <summary>
  /// The cache is invalidated before the observer is told, so an observer that reads companies gets
  /// a fresh load.
  /// </summary>
  protected virtual void onCommandExecuted(CommandBase cmdBase, IExecutionObserver eventsObserver)
  {
    InvalidateCompaniesCacheIfNeeded(cmdBase);

    eventsObserver.AfterCommandExecution(cmdBase);
  }

  /// <summary>
  /// The cache is replaced only when it is enabled and the command writes to Company; the next read
  /// then reloads.
  /// </summary>
  private void InvalidateCompaniesCacheIfNeeded(CommandBase cmdBase)
  {
    if (!EnableCompaniesCache || !IsCompanyWriteCommand(cmdBase))
    {
      return;
    }

    InvalidateCompaniesCache();
  }

  /// <summary>
  /// The table name match ignores case, and any one of the Create, Delete or Update flags counts as
  /// a write.
  /// </summary>
  private static bool IsCompanyWriteCommand(CommandBase cmdBase)
  {
    if (!string.Equals(cmdBase.AffectedTable, "Company", StringComparison.OrdinalIgnoreCase))
    {
      return false;
    }

    var mask = CommandType.Create | CommandType.Delete | CommandType.Update;
    return (cmdBase.CommandType & mask) != 0;
  }

  /// <summary>
  /// Only the first generated statement runs, with a 90-minute timeout. Null and DBNull give null;
  /// any other value is converted to T.
  /// </summary>
  public T? executeScalar<T>(CmdScalar<T> cmdBase) where T: struct
  {
    var opts = new SqlGenerationOptions { ParenthesisAroundQuery = false };
    using (var conn = getAdapter())
    using (var cmd = conn.createCommand())
    {
      cmd.CommandTimeout = HourAndAHalf;
      cmd.CommandText = cmdBase.getSQL(Scripter, opts).First();
      DbAdapterBase.CorrectCommand(cmd);

      var v = cmd.ExecuteScalar();

      return v == null || Convert.IsDBNull(v) ? null : (T?) Convert.ChangeType(v, typeof (T));
    }
  }

  public object executeScalar(CmdScalar<object> cmdBase)
  {
    var opts = new SqlGenerationOptions { ParenthesisAroundQuery = false };
    using (var conn = getAdapter())
    using (var cmd = conn.createCommand())
    {
      cmd.CommandTimeout = HourAndAHalf;
      cmd.CommandText = cmdBase.getSQL(Scripter, opts).First();
      DbAdapterBase.CorrectCommand(cmd);

      var v = cmd.ExecuteScalar();

      return v == null || Convert.IsDBNull(v) ? null : v;
    }
  }

  /// <summary>
  /// Builds the default explanation for a failed statement, with ScriptAt placed iStatement
  /// statements into the current source; refineException lets subclasses adjust it.
  /// </summary>
  internal ScriptExecutionException GetCommonExceptionExplanation(DbException ex, CommandBase cmd, ExecutionContext context, int iStatement, string query, double secondsSpent)
  {
    var result = new ScriptExecutionException(ex, query)
    {
      RelatedCommand = cmd,
      SecondsElapsed = secondsSpent,

      DbName = DbName,
      DbHost = DbHost,

      ScriptAt = context.SourceFile.AddLines(iStatement),
    };

    return refineException(result, context, ex);
  }

  protected virtual ScriptExecutionException refineException(ScriptExecutionException result, ExecutionContext context, DbException ex)
  {
    return result;
  }

  /// <summary> Returns the maximum found company id.
  /// The options -- companies_hide and -companies_restrict_to (if any) are not subject to an influence, so they play no part in the result </summary>
  public int? getMaxCompanyId()
  {
    // Includes companies marked for deletion and goes through the cache when it is enabled.
    // Returns null when there are no rows or no Company table.
    if (EnableCompaniesCache)
    {
      return _companiesCache.MaxCompanyId.Value;
    }

    var companies = LoadCompanies(readMarkedForDeletion: true);
    if (companies.Count == 0)
      return null;
    return companies.Max(c => c.Id);
  }

  /// <summary>
  /// One command is reused for all tables, and the results keep the order of tables. The company
  /// filter applies only when companies is non-empty and the table has a company id; a table counts
  /// as having data when the check query returns a value.
  /// </summary>
  public List<bool> tablesHaveAnyData(List<TableHeader> tables, int[] companies)
  {
    var companyFilter = Yaql.isIn(new YaqlColumn("CompanyID"), companies);
    var result = new List<bool>();

    using (var conn = getAdapter())
    using (var cmd = conn.createCommand())
      foreach (var th in tables)
      {
        cmd.CommandText = Scripter.getCheckForSingleRowQuery(Yaql.schemaTable(th.Name), condition: companies.Length > 0 && th.HasCompanyId() ? companyFilter : null);
        DbAdapterBase.CorrectCommand(cmd);

        var v = cmd.ExecuteScalar();

        result.Add(v != null);
      }

    return result;
  }

  public bool tableHasAnyData(string tableName, YaqlCondition restriction = null)
  {
    return tableHasAnyData(new YaqlSchemaTable(tableName), restriction);
  }

  /// <summary>
  /// A DbException is wrapped together with the query text.
  /// </summary>
  public bool tableHasAnyData(YaqlTable table, YaqlCondition restriction = null, IEnumerable<YaqlJoin> join = null)
  {
    using (var conn = getAdapter())
    using (var cmd = conn.createCommand())
    {
      cmd.CommandText = Scripter.getCheckForSingleRowQuery(table, join, restriction);
      DbAdapterBase.CorrectCommand(cmd);
      try
      {
        var result = cmd.ExecuteScalar();
        return result != null;
      }
      catch (DbException ex)
      {
        throw new ScriptExecutionException(ex, cmd.CommandText);
      }
    }
  }

  public List<CompanyHeader> getCompanies(bool canFillCache = true)
  {
    return GetCompanies(canFillCache, readMarkedForDeletion: false);
  }

  /// <summary>
  /// Replacing the object makes later reads reload. Lists already handed out are copies and do not
  /// change.
  /// </summary>
  public void InvalidateCompaniesCache()
  {
    _companiesCache = new CompaniesCache(this);
  }

  /// <summary>
  /// Cached lists are copied header by header, so callers may change the returned objects without
  /// touching the cache. With the cache off, or with canFillCache false, every call queries the
  /// database.
  /// </summary>
  public List<CompanyHeader> GetCompanies(bool canFillCache, bool readMarkedForDeletion)
  {
    if (EnableCompaniesCache && canFillCache)
    {
      var cached = _companiesCache.GetCompanies(readMarkedForDeletion).Value;
      return CopyCompanyHeaders(cached);
    }

    return LoadCompanies(readMarkedForDeletion);
  }

  /// <summary>
  /// Returns an empty list when the Company table does not exist. Needed columns that are missing
  /// from the table are selected as NULL, so the ordinal positions 0 to 7 stay fixed.
  /// </summary>
  private List<CompanyHeader> LoadCompanies(bool readMarkedForDeletion)
  {
    var neededColumns = new[] { "CompanyID", "CompanyCD", "ParentCompanyID", "CompanyType", "CompanyKey", "IsReadOnly", "Sequence", "IsTemplate" };
    var selectExprs = new string[neededColumns.Length];

    var result = new List<CompanyHeader>();

    var existingColumns = SchemaReader.getTableColumns("Company", false);
    if (existingColumns == null) // Company table doesn't exist in db (it's ok)
      return result;

    for (var iC = 0; iC < neededColumns.Length; iC++)
      selectExprs[iC] = existingColumns.Any(c => c.Name.Equals(neededColumns[iC], StringComparison.OrdinalIgnoreCase)) ? Scripter.quoteColumn(neededColumns[iC]) : "NULL";

    using (var conn = getAdapter())
    using (var cmd = conn.createCommand())
    {
      cmd.CommandText = "SELECT " + string.Join(", ", selectExprs) + " FROM Company";
      // Rows under deletion are filtered out only when the IsUnderDeletion column exists.
      if (!readMarkedForDeletion)
      {
        if (existingColumns.Any(c => c.Name.Equals("IsUnderDeletion", StringComparison.OrdinalIgnoreCase)))
          cmd.CommandText += $" WHERE IsUnderDeletion IS NULL OR IsUnderDeletion = {Scripter.FalseValue}";
      }
      DbAdapterBase.CorrectCommand(cmd);

      using (var dr = cmd.ExecuteReader())
      {
        while (dr.Read())
        {
          // Key is trimmed, and missing flag values read as false.
          var row = new CompanyHeader
          {
            Id = dr.GetInt32(0),
            Cd = dr.IsDBNull(1) ? null : dr.GetString(1),
            ParentId = dr.IsDBNull(2) ? (int?)null : dr.GetInt32(2),
            Type = dr.IsDBNull(3) ? null : dr.GetString(3),
            Key = dr.IsDBNull(4) ? null : dr.GetString(4).Trim(),
            IsReadonly = !dr.IsDBNull(5) && dr.GetBoolean(5),
            Sequence = dr.IsDBNull(6) ? (int?)null : dr.GetInt32(6),
            IsTemplate = !dr.IsDBNull(7) && dr.GetBoolean(7),
          };

          // When a company with a positive id repeats the Sequence of an earlier company with a
          // positive id, it gets the highest Sequence so far plus one. Example: the sequences 1,
          // 2, 2 become 1, 2, 3.
          if (row.Sequence.HasValue && row.Id > 0 && result.Any(company => company.Id > 0 && company.Sequence == row.Sequence))
            row.Sequence = result.Max(company => company.Sequence) + 1;

          result.Add(row);
        }
      }
    }

    return result;
  }

  private static List<CompanyHeader> CopyCompanyHeaders(List<CompanyHeader> companies)
  {
    return companies.Select(company => new CompanyHeader
    {
      Id = company.Id,
      Cd = company.Cd,
      ParentId = company.ParentId,
      Sequence = company.Sequence,
      Type = company.Type,
      Key = company.Key,
      IsReadonly = company.IsReadonly,
      IsTemplate = company.IsTemplate
    }).ToList();
  }

  /// <summary>
  /// Returns null when the UPLock table is missing or empty. Otherwise it returns the first row,
  /// together with the server's current UTC time.
  /// </summary>
  public DatabaseLockStatus getLockStatus()
  {
    if (!SchemaReader.TableExists("UPLock"))
      return null;

    using (var conn = getAdapter())
    using (var cmd = conn.createCommand())
    {
      cmd.CommandText = "SELECT DatabaseID, Date, Host, " + Scripter.UtcNow + " FROM " + Scripter.quoteTable("UPLock");
      DbAdapterBase.CorrectCommand(cmd);

      using (var dr = cmd.ExecuteReader())
      {
        if (dr.Read())
          return new DatabaseLockStatus
          {
            Reason = (PXLockoutReason)dr.GetInt32(0),
            LockDate = dr.GetDateTime(1),
            Host = dr.GetString(2),
            DbNow = dr.GetDateTime(3)
          };

        return null;
      }
    }
  }

  public string selectScalar(YaqlScalar query)
  {
    return selectScalar(query.ToSql(Scripter, new SqlGenerationOptions { ParenthesisAroundQuery = false }), false);
  }

  public T? selectScalar<T>(YaqlScalar query) where T: struct
  {
    return selectScalar<T>(query.ToSql(Scripter, new SqlGenerationOptions { ParenthesisAroundQuery = false }), false);
  }

  /// <summary>
  /// Uses the adapter's default timeout, while the generic overload waits 90 minutes. Null and
  /// DBNull give null, and any other value is turned into text. The database is selected only when
  /// databaseInvariant is false.
  /// </summary>
  public string selectScalar(string query, bool databaseInvariant = true)
  {
    using (var conn = getAdapter(databaseInvariant))
    using (var cmd = conn.createCommand())
    {
      cmd.CommandText = maybePrependSelect(query);
      DbAdapterBase.CorrectCommand(cmd);

      var v = cmd.ExecuteScalar();
      return v == null || v == DBNull.Value
        ? null
        : v == null
          ? null
          : v.ToString();
    }
  }
  public T? selectScalar<T>(string query, bool databaseInvariant = true) where T: struct
  {
    using (var conn = getAdapter(databaseInvariant))
    using (var cmd = conn.createCommand())
    {
      cmd.CommandTimeout = HourAndAHalf;
      cmd.CommandText = maybePrependSelect(query);
      DbAdapterBase.CorrectCommand(cmd);

      var v = cmd.ExecuteScalar();
      return v == null || v == DBNull.Value ? null : (T?)Convert.ChangeType(v, typeof(T));
    }
  }


  #region Retrieving

  /// <summary>
  /// Keeps the query when "SELECT " occurs, ignoring case, within its first six characters, and
  /// prepends it otherwise. Example: "COUNT(*) FROM t" becomes "SELECT COUNT(*) FROM t", while
  /// "(SELECT 1)" stays as it is.
  /// </summary>
  protected virtual string maybePrependSelect(string query)
  {
    var select = query.IndexOf("SELECT ", StringComparison.OrdinalIgnoreCase);
    if (select == -1 || select > 5) return "SELECT " + query;
    return query;
  }

  public IEnumerable<object[]> selectTable(YaqlTableQuery table, List<TableColumn> columns, SqlGenerationOptions options = null)
  {
    return selectTable(table.ToSql(Scripter, options), columns);
  }

  /// <summary>
  /// Lazy iterator: the adapter, command and reader live until enumeration ends or the enumerator
  /// is disposed. Each field is read with the SQL type of the column at the same position, so
  /// columns must cover every field.
  /// </summary>
  internal IEnumerable<object[]> selectTable(string query, List<TableColumn> columns)
  {
    using (var connector = getAdapter())
    using (var cmd = connector.createCommand())
    {
      cmd.CommandText = query;
      DbAdapterBase.CorrectCommand(cmd);

      using (var dr = cmd.ExecuteReader())
      {
        var cntCols = dr.FieldCount;

        while (dr.Read())
        {
          var row = new object[cntCols];

          for (int i = 0; i < cntCols; i++)
          {
            row[i] = readColumnInDataReader(dr, columns[i].Type, i);
          }

          yield return row;
        }
      }
    }
  }

  internal IEnumerable<T> selectTable<T>(YaqlVectorQuery query, Func<IDataReader, T> fnReadRow)
  {
    return this.selectTable(query.ToSql(Scripter), fnReadRow);
  }

  /// <summary>
  /// Lazy like the overload above, with a 90-minute timeout; fnReadRow sees the reader positioned
  /// on each row in turn.
  /// </summary>
  internal IEnumerable<T> selectTable<T>(string sqlQuery, Func<IDataReader, T> fnReadRow)
  {
    using (var connector = getAdapter())
    using (var cmd = connector.createCommand())
    {
      cmd.CommandTimeout = HourAndAHalf;
      cmd.CommandText = sqlQuery;
      DbAdapterBase.CorrectCommand(cmd);

      using (var dr = cmd.ExecuteReader())
        while (dr.Read())
          yield return fnReadRow(dr);
    }
  }

  #endregion


  /// <summary>
  /// Reads the first column of each row, with the SQL type derived from T. Example: T = int gives
  /// TypeCode.Int32 and so SqlDbType.Int.
  /// </summary>
  public List<T> selectVector<T>(YaqlVectorQuery query, bool databaseInvariant = true) where T: struct
  {
    var result = new List<T>();
    using (var conn = getAdapter(databaseInvariant))
    using (var cmd = conn.createCommand())
    {
      cmd.CommandTimeout = HourAndAHalf;
      cmd.CommandText = query.ToSql(Scripter);
      DbAdapterBase.CorrectCommand(cmd);

      using (var dr = cmd.ExecuteReader()) {
        while (dr.Read())
        {
          result.Add((T) readColumnInDataReader(dr, DbmsTableAdapter.getDbTypeFromTypeCode(Type.GetTypeCode(typeof(T))), 0));
        }
      }
    }

    return result;
  }

  public List<string> selectVector(YaqlVectorQuery query, bool databaseInvariant = true)
  {
    return SelectVector(query.ToSql(Scripter), databaseInvariant);
  }

  public virtual IEnumerable<ObjectInDifferentSchema> getObjectsInDifferentSchema(string rightSchema = "dbo")
  {
    yield break;
  }

  public virtual IEnumerable<ObjectInDifferentSchema> getSchemaBoundObjects()
  {
    yield break;
  }

  /// <summary>
  /// DBNull entries become null.
  /// </summary>
  protected List<string> SelectVector(string query, bool databaseInvariant = true)
  {
    var result = new List<string>();
    using (var conn = getAdapter(databaseInvariant))
    using (var cmd = conn.createCommand())
    {
      cmd.CommandText = query;
      cmd.CommandTimeout = HourAndAHalf;
      DbAdapterBase.CorrectCommand(cmd);

      using (IDataReader dr = cmd.ExecuteReader())
        while (dr.Read())
          result.Add(dr.IsDBNull(0) ? null : dr.GetString(0));
    }

    return result;
  }

  /// <summary>For analysis purposes</summary>
  public IEnumerable<IDataReader> __executeReader(YaqlTable table)
  {
    return __executeReader(table.ToSql(Scripter));
  }

  /// <summary>For analysis purposes</summary>
  public IEnumerable<IDataReader> __executeReader(string query)
  {
    // Every yield returns the same reader, positioned on the next row, so a caller must read it
    // before advancing. The connection closes when enumeration ends.
    using (var connector = getAdapter())
    using (var cmd = connector.createCommand())
    {
      cmd.CommandTimeout = HourAndAHalf;
      cmd.CommandText = query;
      DbAdapterBase.CorrectCommand(cmd);

      using (var dr = cmd.ExecuteReader())
      {
        var iRow = 0;
        while (dr.Read())
        {
          iRow++;
          yield return dr;
        }
      }
    }
  }

  /// <summary>
  /// The version is queried once, on the first access to either this property or DbmsVersionLabel.
  /// </summary>
  public Version DbmsVersion
  {
    get { return dbmsVersion.Value.VersionValue; }
  }

  public string DbmsVersionLabel
  {
    get { return dbmsVersion.Value.VersionLabel; }
  }

  /// <summary>
  /// Runs without the database selected and uses the generic scripter; a result that is not a
  /// string becomes the empty string.
  /// </summary>
  private (Version VersionValue, string VersionLabel) getDbmsVersionImpl()
  {
    string version = null;
    using (var conn = getAdapter(true))
    using (var cmd = conn.createCommand())
    {
      cmd.CommandText = ScripterGeneric.selectDbmsVersion;
      DbAdapterBase.CorrectCommand(cmd);

      version = (cmd.ExecuteScalar() as string) ?? string.Empty;
    }

    return ParseVersion(version);
  }

  /// <summary>
  /// The text before the first dash is parsed as the version, and the whole string in lower case
  /// becomes the label. Example: "8.0.1-Log" gives 8.0.1 and "8.0.1-log".
  /// </summary>
  protected virtual (Version VersionValue, string VersionLabel) ParseVersion(string version)
  {
    var iDash = version.IndexOf('-');
    return (Version.Parse(iDash > 0 ? version.Substring(0, iDash) : version), version.ToLower());
  }

  public string getDbmsHostName()
  {
    using (var conn = getAdapter())
    using (var cmd = conn.createCommand())
    {
      cmd.CommandText = Scripter.selectDbmsHostName;
      DbAdapterBase.CorrectCommand(cmd);

      return (cmd.ExecuteScalar() as string) ?? string.Empty;
    }
  }

  public string getDbmsPort()
  {
    using (var conn = getAdapter())
    using (var cmd = conn.createCommand())
    {
      cmd.CommandText = Scripter.selectDbmsPort;
      DbAdapterBase.CorrectCommand(cmd);

      object result = cmd.ExecuteScalar();
      return result != null ? result.ToString() : string.Empty;
    }
  }

  public List<string> getDatabaseNames(bool includeSystemDbs = false)
  {
    return getListNames(Scripter.selectDatabaseNames, includeSystemDbs);
  }

  public virtual List<string> getDataserverFiles(bool includeSystemDbs = false)
  {
    return getListNames(Scripter.selectDataserverFiles, includeSystemDbs);
  }

  /// <summary>
  /// Names that are paths to existing local files are cut down to the file name before the
  /// system-database check. System databases are kept only when includeSystemDbs is set.
  /// </summary>
  private List<string> getListNames(string script, bool includeSystemDbs)
  {
    var result = new List<string>();

    using (var conn = getAdapter(true))
    using (var cmd = conn.createCommand())
    {
      cmd.CommandText = script;
      DbAdapterBase.CorrectCommand(cmd);

      using (var dr = cmd.ExecuteReader())
      {
        while (dr.Read())
        {
          var name = dr.GetString(0);
          if (File.Exists(name))
            name = Path.GetFileName(name);

          if (!Scripter.isSystemDatabase(name) || includeSystemDbs)
            result.Add(name);
        }
      }
    }
    return result;
  }

  /// <summary>
  /// Column 0 is the component name, the first character of column 1 is cast to ComponentType, and
  /// column 2 is the version. If the current query fails, the older one is tried on the same
  /// command. A failure there, or in opening the connection, is swallowed, and the rows collected
  /// so far, possibly none, are returned.
  /// </summary>
  public IEnumerable<DataVersion> getDataVersions(bool checkDbExists = true)
  {
    var result = new List<DataVersion>();

    Func<IDataReader, DataVersion> fnRead = (IDataReader reader) =>
    {
      var version = reader.GetString(2);
      var name = reader.GetString(0);
      var type = reader.GetString(1)[0];

      return new DataVersion
      {
        ComponentName = name,
        ComponentType = (ComponentType)type,
        Version = version
      };
    };

    try
    {
      using (var conn = getAdapter())
      using (var cmd = conn.createCommand())
      {
        cmd.CommandText = Scripter.selectDatabaseVersion;
        DbAdapterBase.CorrectCommand(cmd);

        try
        {
          using (var dr = cmd.ExecuteReader())
            while (dr.Read())
              result.Add(fnRead(dr));
        }
        catch (DbException)
        {
          cmd.CommandText = Scripter.selectDatabaseVersionOld;
          DbAdapterBase.CorrectCommand(cmd);

          using (var dr = cmd.ExecuteReader())
            while (dr.Read())
              result.Add(fnRead(dr));
        }
      }
    }
    catch (DbException)
    { }

    return result;
  }


  internal virtual bool hasCaseSensitiveNames()
  {
    return true;
  }

  /// <summary>
  /// Returns MAX(UpdateID) from UPHistory, or null when the table has no rows.
  /// </summary>
  public int? getLatestUpdateId()
  {
    var query = new YaqlScalarQuery(new YaqlSchemaTable("UPHistory"))
    {
      Column = new YaqlScalarAlilased(new YaqlScalarFunction(SqlFunction.Max, Yaql.column("UpdateID"))),
    };

    return executeScalar(new CmdScalar<int>() { Query = query });
  }

  /// <summary>
  /// Returns null when either history table is missing or no update exists. Otherwise it returns
  /// the ToVersion of the latest update's component of type 'P', or null when that row is absent.
  /// </summary>
  public string GetLatestPrimaryToVersion()
  {
    if (!SchemaReader.TableExists("UPHistory") || !SchemaReader.TableExists("UPHistoryComponents"))
      return null;

    var latestUpdateId = getLatestUpdateId();
    if (!latestUpdateId.HasValue)
      return null;

    using (var conn = getAdapter())
    using (var cmd = conn.createCommand())
    {
      cmd.CommandText = "SELECT ToVersion FROM UPHistoryComponents" +
        $" WHERE UpdateId = {latestUpdateId} AND ComponentType = 'P'";

      DbAdapterBase.CorrectCommand(cmd);

      var v = cmd.ExecuteScalar();
      return v == null || Convert.IsDBNull(v)? null: v.ToString();
    }
  }

  public void UseAsSchema(IEnumerable<TableHeader> data)
  {
    SchemaReader.CreateCacheFrom(data);
  }

  protected virtual void prepareToImportData(DbAdapterBase adapter, int expectedQuerySizeMB = 4)
  {
  }

  /// <summary>
  /// Runs on an adapter with the database selected; .Value throws InvalidOperationException when
  /// the query yields null or DBNull.
  /// </summary>
  public T getLastInsertId<T>() where T : struct
  {
    return this.selectScalar<T>(Scripter.lastInsertId(), databaseInvariant: false).Value;
  }

  public virtual string getLastInsertId()
  {
    return this.selectScalar(Scripter.lastInsertId(), false);
  }

  public virtual string getLastInsertId(string tableName)
  {
    return getLastInsertId();
  }

  /// <summary>
  /// Checks leaf companies only: those with a positive id, a non-blank key and a parent, that no
  /// other company names as its parent. Each key shared by several leaves adds one problem message.
  /// The result is true only when problems is empty afterwards, counting entries the caller put in.
  /// </summary>
  public virtual bool IsDatabaseReadyToWork(ref List<string> problems)
  {
    var hier = getCompanies();
    foreach (var g in hier.Where(c => c.Id > 0 && !string.IsNullOrWhiteSpace(c.Key) && c.ParentId.HasValue && hier.All(h => h.ParentId != c.Id)).GroupBy(h => h.Key))
      if (g.Count() > 1)
        problems.Add("A non-unique companyKey has been found: '" + g.Key + "' matching CompanyIDs = {" + string.Join(", ", g.Select(h => h.Id)) + "}. Logging into it will break data consistency.");
    return problems.Count == 0;
  }

  public virtual bool IsSpecialIndex(TableIndex index) { return false; }

  /// <summary>
  /// Holds three lazy values for one snapshot of the Company table; ExecutionAndPublication makes
  /// concurrent first reads share a single load. MaxCompanyId is computed from
  /// CompaniesWithDeleted, so it reuses that load.
  /// </summary>
  private sealed class CompaniesCache
  {
    public readonly Lazy<List<CompanyHeader>> CompaniesNoDeleted;
    public readonly Lazy<List<CompanyHeader>> CompaniesWithDeleted;
    public readonly Lazy<int?> MaxCompanyId;

    public CompaniesCache(PointDbmsBase point)
    {
      CompaniesNoDeleted = new Lazy<List<CompanyHeader>>(() => point.LoadCompanies(false), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
      CompaniesWithDeleted = new Lazy<List<CompanyHeader>>(() => point.LoadCompanies(true), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
      MaxCompanyId = new Lazy<int?>(() => GetMaxCompanyId(CompaniesWithDeleted.Value), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public Lazy<List<CompanyHeader>> GetCompanies(bool readMarkedForDeletion)
    {
      return readMarkedForDeletion ? CompaniesWithDeleted : CompaniesNoDeleted;
    }

    private static int? GetMaxCompanyId(List<CompanyHeader> companies)
    {
      if (companies.Count == 0)
        return null;
      return companies.Max(c => c.Id);
    }
  }
}
