/*
 * Folds per-pivot-table migration outcomes for a screen into one status: Success, Failure or
 * PartialFailure. Results enter through the constructor, AddMigrationResult or CombineWith and are
 * applied in arrival order. CombineWith either replays another instance's results or, when that
 * instance has none, merges only its status. The Success and Failure factories create instances
 * with no results, and Failure sets the flag that makes a later success count as partial.
 */
using System.Collections.Generic;

using JALMEFEN.Common;

namespace JALMEFEN.Olap.PivotTablesMigrationToNewUI;

[PXInternalUseOnly]
public class MultiplePivotsMigrationResult
{
	public ScreenPivotsMigrationStatus MigrationStatus { get; private set; }

	public IReadOnlyCollection<PivotMigrationResult> PivotMigrationResults => _pivotMigrationResults;

	private readonly List<PivotMigrationResult> _pivotMigrationResults = new List<PivotMigrationResult>();
	/// <summary>
	/// Set by Failure() and by combining in a result without per-table results; lets a later first
	/// success turn the status into PartialFailure instead of Success, because that failure
	/// carried no per-table results.
	/// </summary>
	private bool _isFailureWithNoMigrationResults;

	/// <param name="migrationResults">Migrations results to add to the created instance of <see cref="MultiplePivotsMigrationResult"/>.</param>
	public MultiplePivotsMigrationResult(IEnumerable<PivotMigrationResult>? migrationResults = null)
	{
		// An instance with no results reports success; the first added result then decides the
		// status.
		MigrationStatus = ScreenPivotsMigrationStatus.Success;

		if (migrationResults is null)
		{
			return;
		}

		foreach (var migrationResult in migrationResults)
		{
			AddMigrationResult(migrationResult);
		}
	}

	public static MultiplePivotsMigrationResult Success() => new MultiplePivotsMigrationResult();

	public static MultiplePivotsMigrationResult Failure() => new MultiplePivotsMigrationResult
	{
		MigrationStatus = ScreenPivotsMigrationStatus.Failure,
		_isFailureWithNoMigrationResults = true,
	};

	public void AddMigrationResult(PivotMigrationResult migrationResult)
	{
		migrationResult.ThrowOnNull();

		// The first result sets the status outright. Failure() followed by a success gives
		// PartialFailure, and Success() followed by a failure gives Failure. A first success after
		// Success() leaves Success unchanged.
		if (_pivotMigrationResults.Count == 0)
		{
			// First migration result we have
			switch (migrationResult.MigrationStatus)
			{
				case PivotMigrationStatus.Failure:
					MigrationStatus = ScreenPivotsMigrationStatus.Failure;
					break;
				case PivotMigrationStatus.Success when MigrationStatus is ScreenPivotsMigrationStatus.Failure
				                                                       or ScreenPivotsMigrationStatus.PartialFailure:
					MigrationStatus = _isFailureWithNoMigrationResults
						                  ? ScreenPivotsMigrationStatus.PartialFailure
						                  : ScreenPivotsMigrationStatus.Success;
					break;
			}
		}
		else if (MigrationStatus == ScreenPivotsMigrationStatus.Failure
		         && migrationResult.MigrationStatus == PivotMigrationStatus.Success
		         || MigrationStatus == ScreenPivotsMigrationStatus.Success
		         && migrationResult.MigrationStatus == PivotMigrationStatus.Failure)
		{
			MigrationStatus = ScreenPivotsMigrationStatus.PartialFailure;
		}

		_pivotMigrationResults.Add(migrationResult);
	}

	public MultiplePivotsMigrationResult CombineWith(MultiplePivotsMigrationResult? migrationResultToAdd)
	{
		if (migrationResultToAdd is null)
		{
			return this;
		}

		// Each result is replayed through AddMigrationResult, so the other instance's own
		// MigrationStatus is not read and the status is recomputed here.
		if (migrationResultToAdd.PivotMigrationResults.Count > 0)
		{
			foreach (PivotMigrationResult migrationResult in migrationResultToAdd.PivotMigrationResults)
			{
				AddMigrationResult(migrationResult);
			}
		}
		else if (migrationResultToAdd.MigrationStatus switch
		         {
			         ScreenPivotsMigrationStatus.Failure           => MigrationStatus is ScreenPivotsMigrationStatus.Success,
			         ScreenPivotsMigrationStatus.Success           => MigrationStatus is ScreenPivotsMigrationStatus.Failure,
			         ScreenPivotsMigrationStatus.PartialFailure    => MigrationStatus is ScreenPivotsMigrationStatus.Failure or ScreenPivotsMigrationStatus.Success,
			         _                                             => false,
		         })
		{
			MigrationStatus = ScreenPivotsMigrationStatus.PartialFailure;
			// With the flag set, a first real success added later still yields PartialFailure
			// rather than Success.
			_isFailureWithNoMigrationResults = true;
		}

		// Returns this same, now changed, instance, so calls can be chained.
		return this;
	}
}
