/*
 * IDbConnection that connects to nothing. It parses the connection string only to read the
 * database name, tracks Open and Close in State, and creates SimulatedCommand objects.
 * Transactions come back null and ChangeDatabase does nothing.
 */
using System.Data;
using System.Linq;

namespace JALMEFEN.DbServices.Points.DbmsBase.Simulation
{
  public class SimulatedConnection : IDbConnection
  {
    public SimulatedConnection(string connectionString)
    {
      // Splits on ';' and then '=', with keys compared ignoring case: 'Server=a;DATABASE=Sales'
      // gives Database 'Sales'. A repeated key makes ToDictionary throw ArgumentException.
      var parsedParameters =
        connectionString
          .Split(new[] {';'}, System.StringSplitOptions.RemoveEmptyEntries)
          .Select(p => p.Split('='))
          .ToDictionary(p => p[0], p => p[1], System.StringComparer.OrdinalIgnoreCase);

      State = ConnectionState.Closed;
      // Database is null when the string has no database key.
      Database = parsedParameters.TryGetValue("database", out var prop) ? prop : null;
      ConnectionTimeout = 300;
      this.ConnectionString = connectionString;
    }

    public void Dispose()
    {
    }

    public string ConnectionString { get; set; }
    public int ConnectionTimeout { get; private set; }
    public string Database { get; private set; }
    public ConnectionState State { get; private set; }

    public IDbTransaction BeginTransaction()
    {
      return null;
    }

    public IDbTransaction BeginTransaction(IsolationLevel il)
    {
      return null;
    }

    public void Close()
    {
      State = ConnectionState.Closed;
    }

    public void ChangeDatabase(string databaseName)
    {
    }

    public IDbCommand CreateCommand()
    {
      return new SimulatedCommand();
    }

    public void Open()
    {
      State = ConnectionState.Open;
    }
  }
}
