/*
 * Records the outcome of migrating one pivot table: its status, IDs, name and error message.
 * Instances come from the Success and Failure factories, or from derived classes through the
 * protected constructor, and MultiplePivotsMigrationResult collects them into a screen-level
 * status.
 */
using System;

using JALMEFEN.Common;

namespace JALMEFEN.Olap.PivotTablesMigrationToNewUI;

[PXInternalUseOnly]
public class PivotMigrationResult
{
	public PivotMigrationStatus MigrationStatus { get; }

	public int? PivotTableID { get; }

	public Guid? PivotTableNoteID { get; }

	public string PivotTableName { get; }

	public string? ErrorMessage { get; }

	protected PivotMigrationResult(PivotMigrationStatus pivotMigrationStatus, int? pivotTableID, Guid? pivotTableNoteID, string pivotTableName, string? errorMessage)
	{
		MigrationStatus = pivotMigrationStatus;
		PivotTableID    = pivotTableID;
		PivotTableNoteID = pivotTableNoteID;
		// A null name becomes empty, so PivotTableName is never null.
		PivotTableName  = pivotTableName ?? string.Empty;
		ErrorMessage    = errorMessage.NullIfWhitespace();
	}

	public static PivotMigrationResult Success(int? pivotTableID, Guid? pivotTableNoteID, string pivotTableName) =>
		new PivotMigrationResult(PivotMigrationStatus.Success, pivotTableID, pivotTableNoteID, pivotTableName, null);

	public static PivotMigrationResult Failure(int? pivotTableID, Guid? pivotTableNoteID, string pivotTableName, string? errorMessage)
	{
		// The message passes through NullIfWhitespace, and when that gives null a message is built
		// below.
		string? error = errorMessage.NullIfWhitespace();

		if (error is null)
		{
			// The fallback message names the table by name first, then ID, then NoteID. For
			// example, no name and ID 42 give "Failed to migrate Pivot Table with ID "42"", and
			// with none of the three a generic message is used.
			if (!pivotTableName.IsNullOrWhiteSpace())
			{
				error = $"Failed to migrate Pivot Table \"{pivotTableName}\"";
			}
			else if (pivotTableID != null)
			{
				error = $"Failed to migrate Pivot Table with ID \"{pivotTableID}\"";
			}
			else if (pivotTableNoteID != null)
			{
				error = $"Failed to migrate Pivot Table with NoteID \"{pivotTableNoteID}\"";
			}
			else
			{
				error = "Failed to migrate Pivot Table";
			}
		}

		return new PivotMigrationResult(PivotMigrationStatus.Failure, pivotTableID, pivotTableNoteID, pivotTableName, error);
	}
}
