namespace JALMEFEN.DbServices.Points
{
	/// <summary>
	/// A data endpoint: a schema, the data versions it holds, and an adapter per table.
	/// </summary>
	public interface Point
	{
	}
}
