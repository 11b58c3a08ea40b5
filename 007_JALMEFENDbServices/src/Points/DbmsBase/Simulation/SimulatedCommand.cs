/*
 * IDbCommand that runs nothing. Its properties just hold what is set, Parameters stays null, and
 * every execute call returns 0 or null without using the connection.
 */
using System.Data;

namespace JALMEFEN.DbServices.Points.DbmsBase.Simulation
{
  public class SimulatedCommand : IDbCommand
  {
    public SimulatedCommand()
    {
      Parameters = null;
    }

    public void Dispose()
    {
    }

    public IDbConnection Connection { get; set; }
    public IDbTransaction Transaction { get; set; }
    public string CommandText { get; set; }
    public int CommandTimeout { get; set; }
    public CommandType CommandType { get; set; }
    public IDataParameterCollection Parameters { get; private set; }
    public UpdateRowSource UpdatedRowSource { get; set; }

    public void Prepare()
    {
    }

    public void Cancel()
    {
    }

    public IDbDataParameter CreateParameter()
    {
      return null;
    }

    /// <summary>
    /// Always reports 0 affected rows, whatever CommandText holds.
    /// </summary>
    public int ExecuteNonQuery()
    {
      return 0;
    }

    public IDataReader ExecuteReader()
    {
      return null;
    }

    /// <summary>
    /// Like the parameterless overload, this returns null instead of a reader and ignores the
    /// behavior argument.
    /// </summary>
    public IDataReader ExecuteReader(CommandBehavior behavior)
    {
      return null;
    }

    public object ExecuteScalar()
    {
      return null;
    }
  }
}
