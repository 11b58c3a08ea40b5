/*
 * Holds one pivot view's settings as parsed during migration and decides whether two parsed views
 * describe the same view. All values are fixed at construction, and a null table name is stored as
 * empty.
 */
using System;

using JALMEFEN.Common;

namespace JALMEFEN.Olap.PivotTablesMigrationToNewUI;

[PXInternalUseOnly]
public class ParsedPivotViewFrom25R2
{
	public Guid PivotViewId { get; }

	/// <summary>
	/// ID of the Pivot View as a string.
	/// </summary>
	public string PivotViewIdStr { get; }

	public GridViewType? ViewType { get; }

	public PivotTableIdentifier? PivotIdentifier { get; }

	public string PivotTableName { get; }

	public bool? IsDefault { get; }

	public bool? IsShared { get; }

	public bool? IsFavorite { get; }

	public ParsedPivotViewFrom25R2(Guid pivotViewId, GridViewType? viewType, PivotTableIdentifier? pivotIdentifier, string? pivotTableName, bool? isDefault, bool? isShared, bool? isFavorite)
	{
		PivotViewId      = pivotViewId;
		// The string form of the ID is built once here, not on every read.
		PivotViewIdStr   = pivotViewId.ToString();
		ViewType         = viewType;
		PivotIdentifier  = pivotIdentifier;
		PivotTableName   = pivotTableName ?? string.Empty;
		IsDefault        = isDefault;
		IsShared         = isShared;
		IsFavorite       = isFavorite;
	}

	public bool IsEquivalentTo(ParsedPivotViewFrom25R2? otherView)
	{
		// Equivalence ignores the view ID, IsDefault and IsFavorite, and compares table names
		// case-sensitively, so "Sales" and "sales" differ.
		if (otherView is null
			|| ViewType != otherView.ViewType
			|| IsShared != otherView.IsShared
			|| !string.Equals(PivotTableName, otherView.PivotTableName, StringComparison.Ordinal))
		{
			return false;
		}

		// When this view has no identifier, the two match only if the other has none either;
		// otherwise PivotTableIdentifier.IsEquivalentTo decides.
		return PivotIdentifier?.IsEquivalentTo(otherView.PivotIdentifier)
		       ?? otherView.PivotIdentifier is null;
	}

	public override string ToString() => $"\"{PivotTableName}\", Pivot: \"{PivotIdentifier}\", ViewID: \"{PivotViewId}\", IsDefault: \"{IsDefault}\", IsShared: \"{IsShared}\"";
}
