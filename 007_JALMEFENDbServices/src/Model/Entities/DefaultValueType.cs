namespace JALMEFEN.DbServices.Model.Entities
{
	/// <summary>
	/// Kinds of column defaults; written to schema XML by name. None means no default.
	/// </summary>
	public enum DefaultValueType
	{
		None = 0,
		Zero,
		One,
		NewUuid,
		SequentialId,
		CurrentDateTime,
		IdentCurrent,
		BinaryMaskZero,
		CompanyMaskNoAccess,
		CompanyMaskReadOnly,
		CompanyMaskReadWrite,

		Empty = None,
		Number0 = Zero,
		Number1 = One,
		Sequence = IdentCurrent,
		CompanyMask = CompanyMaskReadWrite,
		VariantCompanyMask = CompanyMaskReadOnly,
		VariantNoMask = CompanyMaskNoAccess,
	}
}
