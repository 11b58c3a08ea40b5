namespace JALMEFEN.DbServices.Model.Entities
{
	/// <summary>
	/// Why a table entity exists; only CoreObject entities belong to the schema files.
	/// </summary>
	public enum TableEntityStatus
	{
		CoreObject = 0,
		TableForAttributes,
		IndexForMySqlAutoIncrement,
		IndexForMySqlForeignKey,
		IndexTemporaryForUpdates,
		IndexAlteredForBetterCardinality,
		Added,
		denormalized,
	}
}
