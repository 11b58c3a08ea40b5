namespace JALMEFEN.DbServices.Model.Native
{
	/// <summary>
	/// The statement that fires a trigger.
	/// </summary>
	public enum TriggeringAction
	{
		Insert,
		Update,
		Delete,
	}
}
