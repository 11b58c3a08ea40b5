/*
 * Execution context for maintenance work that falls back to a simple observer when none is given
 * and reports a fixed timeout multiplier.
 */
using JALMEFEN.DbServices.Points;

namespace JALMEFEN.BulkInsert
{
  public class MaintenanceContext : ExecutionContext
  {
    public MaintenanceContext(IExecutionObserver observer)
      : base(null)
    {
      this.EventsObserver = observer ?? new SimpleExecutionObserver();
    }

    public override int TimeoutMultiplier
    {
      get { return 120; }
      // Assignments are ignored, so the multiplier always reads 120.
      set { }
    }
  }
}
