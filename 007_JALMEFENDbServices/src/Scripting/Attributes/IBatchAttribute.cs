namespace JALMEFEN.DbServices.Scripting.Attributes
{
	/// <summary>
	/// An attribute written in a comment before a script batch.
	/// </summary>
	public interface IBatchAttribute
	{
	}
}
