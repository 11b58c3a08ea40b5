/*
 * Reads the integer multiplier of the Timeout batch attribute and writes it back as a Multiplier
 * pair.
 */
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
	/// <summary>
	/// Multiplier for timeout defined in script attributes
	/// </summary>
	public class TimeoutMultiplier : BatchAttributeBase
	{
		private static readonly string[] aliases = new string[] { "Timeout" };
		public override string[] Aliases { get { return aliases; } }

		public int Multiplier;

		public override void ReadParameters(List<KeyValuePair<string, string>> parameters)
		{
			int val;
			// When no Multiplier value is found, the multiplier defaults to 1.
			Multiplier = this.tryGetMainParameter(parameters, "Multiplier", out val) ? val : 1;
		}

		protected override IEnumerable<KeyValuePair<string, object>> CollectKvPairs()
		{
			yield return new KeyValuePair<string, object>("Multiplier", Multiplier);
		}
	}// end class
}
