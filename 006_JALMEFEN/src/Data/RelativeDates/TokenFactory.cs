/*
 * Turns one token string of a relative-date expression into a token object. An unsigned integer
 * becomes a NumberValue, "+" and "-" become operator tokens, and each @-keyword becomes a date
 * token bound to the given ITodayUtc; the financial-period keywords also get the
 * IFinancialPeriodManager. Any other string gives null.
 */
using System;

namespace JALMEFEN.Data.RelativeDates
{
	internal static class TokenFactory
	{
		private const string ADD = "+";
		private const string SUBSTRACT = "-";
		private const string TODAY = "@Today";
		private const string WEEK_START = "@WeekStart";
		private const string WEEK_END = "@WeekEnd";
		private const string MONTH_START = "@MonthStart";
		private const string MONTH_END = "@MonthEnd";
		private const string QUARTER_START = "@QuarterStart";
		private const string QUARTER_END = "@QuarterEnd";
		private const string FINANCIAL_PERIOD_START = "@PeriodStart";
		private const string FINANCIAL_PERIOD_END = "@PeriodEnd";
		private const string YEAR_START = "@YearStart";
		private const string YEAR_END = "@YearEnd";

		/// <summary>
		/// Checks run in a fixed order and the first match wins. tokenString must not be null: a
		/// null string fails the parse, and the first Equals call then dereferences it.
		/// </summary>
		public static Token CreateInstance(string tokenString, ITodayUtc today, IFinancialPeriodManager financialPeriodManager)
		{
			int numberValue;

			// NumberStyles.None admits digits only, so "12" parses but "-12", "+3" and " 4" do
			// not. Digit strings beyond int.MaxValue fail here and, matching no keyword, end as
			// null.
			if (int.TryParse(tokenString, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numberValue))
			{
				return new NumberValue(numberValue);
			}

			// Keyword matching is ordinal and case-insensitive, so "@today" and "@TODAY" both give
			// a Today token.
			if (tokenString.Equals(ADD, StringComparison.OrdinalIgnoreCase))
			{
				return new Add();
			}

			if (tokenString.Equals(SUBSTRACT, StringComparison.OrdinalIgnoreCase))
			{
				return new Substract();
			}

			if (tokenString.Equals(TODAY, StringComparison.OrdinalIgnoreCase))
			{
				return new Today(today);
			}

			if (tokenString.Equals(WEEK_START, StringComparison.OrdinalIgnoreCase))
			{
				return new WeekStart(today);
			}

			if (tokenString.Equals(WEEK_END, StringComparison.OrdinalIgnoreCase))
			{
				return new WeekEnd(today);
			}

			if (tokenString.Equals(MONTH_START, StringComparison.OrdinalIgnoreCase))
			{
				return new MonthStart(today);
			}

			if (tokenString.Equals(MONTH_END, StringComparison.OrdinalIgnoreCase))
			{
				return new MonthEnd(today);
			}

			if (tokenString.Equals(QUARTER_START, StringComparison.OrdinalIgnoreCase))
			{
				return new QuarterStart(today);
			}

			if (tokenString.Equals(QUARTER_END, StringComparison.OrdinalIgnoreCase))
			{
				return new QuarterEnd(today);
			}

			// Only the two financial-period tokens receive financialPeriodManager; the other date
			// tokens take just the today source.
			if (tokenString.Equals(FINANCIAL_PERIOD_START, StringComparison.OrdinalIgnoreCase))
			{
				return new FinancialPeriodStart(today, financialPeriodManager);
			}

			if (tokenString.Equals(FINANCIAL_PERIOD_END, StringComparison.OrdinalIgnoreCase))
			{
				return new FinancialPeriodEnd(today, financialPeriodManager);
			}

			if (tokenString.Equals(YEAR_START, StringComparison.OrdinalIgnoreCase))
			{
				return new YearStart(today);
			}

			if (tokenString.Equals(YEAR_END, StringComparison.OrdinalIgnoreCase))
			{
				return new YearEnd(today);
			}
			else
			{
				//return null because type of token can be defined later.
				return null;
			}
		}
	}
}
