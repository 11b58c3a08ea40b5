namespace JALMEFEN.DbServices.Points.DbmsBase
{
	/// <summary>
	/// How a column's default is scripted. Both dialects print a raw default text under
	/// EnumOnlyDefault (RawValue is the same value); NoDefault leaves the clause out; EnumOnly
	/// scripts only the defaults named by DefaultValueType.
	/// </summary>
	public enum DefaultScriptingMethod
	{
		EnumOnlyDefault = 0,
		NoDefault = 1,
		EnumOnly = 2,

		RawValue = EnumOnlyDefault,
		Raw = EnumOnlyDefault,
		ForChangedColumns = EnumOnlyDefault,
		AllowRawDefaultValue = EnumOnlyDefault,
		RawExpressionsWhereRequired = EnumOnlyDefault,
		Default = EnumOnlyDefault,
		None = EnumOnlyDefault,
		always = EnumOnlyDefault,
		Nulled = NoDefault,
		Constraint = EnumOnly,
		AllAsConstraints = EnumOnly,
		DbAgnosticFunction = EnumOnly,
	}
}
