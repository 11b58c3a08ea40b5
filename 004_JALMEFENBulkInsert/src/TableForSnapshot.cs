/*
 * Describes how one table enters a snapshot: the source table or query, an optional reset
 * transform, an optional preserve restriction and exclusion flags, which GetRuleType reduces to a
 * single rule kind.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.BulkInsert
{
  public class TableForSnapshot
  {
    public enum RuleType
    {
      Include = 0,
      IncludePreserve = 1,
      IncludeResetColumn = 2,
      IncludeCondition = 3,
      Exclude = 4,
      ExcludePreserve = 5,
    }

    public YaqlTable TableQuery;

    public Provider.RowTransforms.ResetbasedTransform Transform;

    public YaqlCondition Restriction;

    public readonly bool ExcludeTable;

    public readonly bool AutomaticallyFilled;

    public bool Preserve { get; private set; }

    public TableForSnapshot(bool includeIntoSnapshot = true, bool fromAutomaticFilling = false)
    {
      ExcludeTable = !includeIntoSnapshot;

      AutomaticallyFilled = fromAutomaticFilling;
    }

    public RuleType GetRuleType()
    {
      // Checks run in this order and the first match wins, so a rule with both a restriction and a
      // transform reports IncludePreserve.
      if (ExcludeTable)
        return Preserve ? RuleType.ExcludePreserve : RuleType.Exclude;

      if (Restriction != null)
        return RuleType.IncludePreserve;

      if (Transform != null)
        return RuleType.IncludeResetColumn;

      if (TableQuery is YaqlTableQuery)
        return RuleType.IncludeCondition;

      return RuleType.Include;
    }

    /// <summary>
    /// Shared rule instances for excluded tables; Preserve has a private setter, so only this class
    /// can create the preserving variant.
    /// </summary>
    public static readonly TableForSnapshot Excluded = new TableForSnapshot(false);

    public static readonly TableForSnapshot ExcludePreserve = new TableForSnapshot(false) { Preserve = true };
  }
}
