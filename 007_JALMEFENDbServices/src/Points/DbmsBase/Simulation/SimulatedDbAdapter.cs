/*
 * Runs DbAdapterBase over a SimulatedConnection built from the given connection string.
 * AddParameter drops every parameter, so commands carry none.
 */
using System.Data;

namespace JALMEFEN.DbServices.Points.DbmsBase.Simulation
{
  public class SimulatedDbAdapter : DbAdapterBase
  {
    public SimulatedDbAdapter(string connectionString) : base(new SimulatedConnection(connectionString), true, null)
    {
    }

    public override void AddParameter(IDbCommand command, string name, object value)
    {
    }
  }
}
