namespace JALMEFEN.DbServices.Points.DbmsBase
{
	/// <summary>
	/// Units of a date addition; the names are printed into SQL as they are.
	/// </summary>
	public enum SqlDateInterval
	{
		Microsecond,
		Second,
		Minute,
		Hour,
		Day,
		Week,
		Month,
		Quarter,
		Year,
	}
}
