namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// The kind of a join; the name is printed before JOIN.
	/// </summary>
	public enum YaqlJoinType
	{
		INNER = 0,
		LEFT = 1,
		RIGHT = 2,
		CROSS = 3,
		/// <summary>
		/// The main table of a statement, listed with its joins.
		/// </summary>
		Main = 5,
		/// <summary>
		/// A join that filters the main rows, as INNER does.
		/// </summary>
		IN = INNER,
		Inner = INNER,
	}
}
