/*
 * Holds format strings that add an English ordinal suffix to a day-of-month number, one constant
 * per day from 1 to 31, so string.Format(DateMessages.Day2, 2) yields "2nd".
 */
namespace JALMEFEN.Common
{
	[PXLocalizable]
	public static class DateMessages
	{
		#region Day

		public const string DayDefault = "";
		public const string Day1 = "{0}st";
		public const string Day2 = "{0}nd";
		public const string Day3 = "{0}rd";
		public const string Day4 = "{0}th";
		public const string Day5 = "{0}th";
		public const string Day6 = "{0}th";
		public const string Day7 = "{0}th";
		public const string Day8 = "{0}th";
		public const string Day9 = "{0}th";
		public const string Day10 = "{0}th";
		/// <summary>
		/// Day11 to Day13 take "th" although they end in 1 to 3; because every day has its own
		/// constant rather than a rule on the last digit, string.Format(Day11, 11) gives "11th",
		/// not "11st".
		/// </summary>
		public const string Day11 = "{0}th";
		public const string Day12 = "{0}th";
		public const string Day13 = "{0}th";
		public const string Day14 = "{0}th";
		public const string Day15 = "{0}th";
		public const string Day16 = "{0}th";
		public const string Day17 = "{0}th";
		public const string Day18 = "{0}th";
		public const string Day19 = "{0}th";
		public const string Day20 = "{0}th";
		public const string Day21 = "{0}st";
		public const string Day22 = "{0}nd";
		public const string Day23 = "{0}rd";
		public const string Day24 = "{0}th";
		public const string Day25 = "{0}th";
		public const string Day26 = "{0}th";
		public const string Day27 = "{0}th";
		public const string Day28 = "{0}th";
		public const string Day29 = "{0}th";
		public const string Day30 = "{0}th";
		/// <summary>
		/// Day31 goes back to "st", giving "31st".
		/// </summary>
		public const string Day31 = "{0}st";

		#endregion
	}
}
