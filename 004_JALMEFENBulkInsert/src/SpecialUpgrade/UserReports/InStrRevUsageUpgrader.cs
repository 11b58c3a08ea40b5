using System;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.UserReports
{
	/// <summary>
	/// Upgrges usage of InStrRev function
	/// according to the report conversion requirements for 21R1
	/// "12.5", "12.7"
	/// </summary>
	public class InStrRevUsageUpgrader : FunctionUsageUpgrader
	{
		public override int MaxVersionToUpgradeFrom => 20211215;

		public override int OrderNumber => 1;

		public override string FunctionToSearch => "InStrRev";

		protected override (bool wasModified, string newValue) ModifyFunctionUsage(string valueWithFunction, int functionStartPosition,
			int functionEndPosition)
		{
			// A result already compared with -1 is left alone, so running this again does not
			// subtract twice.
			if (ShouldBeSkipped(valueWithFunction, functionEndPosition))
			{
				return (false, default);
			}
			else
			{
				// Add to the end of the function '- 1'
				return (true, valueWithFunction.Insert(functionEndPosition + 1, " - 1"));
			}
		}

		private bool ShouldBeSkipped(string valueWithFunction, int functionEndPosition)
		{
			// Compare with -1 functions don't need changes
			string endOfFormula = valueWithFunction.Substring(functionEndPosition + 1).Replace(" ", string.Empty);
			return endOfFormula.IndexOf("<>-1", StringComparison.Ordinal) == 0 || endOfFormula.IndexOf("=-1", StringComparison.Ordinal) == 0;
		}
	}
}
