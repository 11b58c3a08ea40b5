namespace JALMEFEN.DbServices.Model.SoapMappings
{
	/// <summary>
	/// The kind of an EntityMappingPart: the fixed letters and slashes of a mapping text, or the
	/// role of a number in it.
	/// </summary>
	public enum EntityMappingToken
	{
		EntityId,
		FieldId,
		ActionId,
		ParameterId,
		PrefixE,
		LetterA,
		LetterI,
		Slash,
	}
}
