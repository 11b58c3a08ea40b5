namespace JALMEFEN.DbServices.Scripting.Attributes
{
	/// <summary>
	/// Place into a script to terminate the prcessing immediately and abort.
	/// </summary>
	public class TerminateApp : BatchAttributeBase
	{
		/// <summary>
		/// Any of these three names in a script selects the same stop-processing marker.
		/// </summary>
		private static readonly string[] aliases = new string[] { "TerminateHost", "Terminate", "TerminateApp" };
		public override string[] Aliases { get { return aliases; } }
	}// end class
}
