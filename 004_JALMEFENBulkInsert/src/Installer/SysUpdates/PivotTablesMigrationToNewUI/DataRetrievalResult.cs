/*
 * Base result that pairs retrieved data with an optional MultiplePivotsMigrationResult describing
 * a failure. Deconstruct lets callers unpack both at once, as in `var (data, error) = result`.
 */
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

#nullable enable

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI;

internal abstract class DataRetrievalResult<TData>
{
    protected DataRetrievalResult(TData dataResult, MultiplePivotsMigrationResult? errorMigrationResult)
    {
        DataResult = dataResult;
        ErrorMigrationResult = errorMigrationResult;
    }

    public TData DataResult { get; }
    public MultiplePivotsMigrationResult? ErrorMigrationResult { get; }

    public void Deconstruct(out TData dataResult, out MultiplePivotsMigrationResult? errorMigrationResult)
    {
        dataResult = DataResult;
        errorMigrationResult = ErrorMigrationResult;
    }
}
