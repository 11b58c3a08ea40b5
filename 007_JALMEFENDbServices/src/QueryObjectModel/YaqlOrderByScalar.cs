namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// One ORDER BY item; ascending unless IsAsc is cleared.
	/// </summary>
	public class YaqlOrderByScalar
	{
		public YaqlScalar Scalar;

		public bool IsAsc = true;
	}
}
