namespace JALMEFEN.DbServices.Points.DbmsBase
{
	/// <summary>
	/// Functions a scripter maps to a function name of its dialect, or to a string.Format template
	/// when the name holds a brace.
	/// </summary>
	public enum SqlFunction
	{
		Concat,
		Greatest,
		Coalesce,
		Replace,
		Substring,
		StrLength,
		DataLength,
		Char,
		LTrim,
		RTrim,
		Ceil,
		Round,
		Repeat,
		Floor,
		Abs,
		Count,
		Min,
		Max,
		Sum,
		UpperCase,
		LowerCase,
		NullIf,
		Left,
		Right,
		Md5,
		Md5Generic,
		Crc32,
		CStr,
		Hex,
		IdentCurrent,
		IdentReseed,
		IsNull,
		DatePartHour,
		DatePartMinute,
		DatePartDay,
		DatePartMonth,
		DatePartYear,
		BinaryMaskTest,
		BinaryMaskCopy,
		BinaryIntersectionImplSql,
		NewUid,
		Now,
	}
}
