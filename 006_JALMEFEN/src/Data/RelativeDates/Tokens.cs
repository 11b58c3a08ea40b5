/*
 * Defines the operand tokens of relative-date expressions: a plain integer, and date tokens
 * anchored to today or to the start or end of the current week, month, quarter, year or financial
 * period. Each date token reads "today" from an ITodayUtc and computes its Value in its
 * constructor; a derived constructor overwrites the value its base set. Add and Substract return a
 * new token of the same kind, shifted by whole units of its own granularity. Shift amounts must be
 * non-negative, because the method called gives the direction. End tokens sit one tick before the
 * next period starts.
 */
using System;
using System.Globalization;
using System.Linq;

namespace JALMEFEN.Data.RelativeDates
{
	internal class Value : Token
	{
	}

	/// <summary>
	/// Holds a shift amount parsed by TokenFactory. Only non-negative values come from there,
	/// because that parse allows no sign.
	/// </summary>
	internal class NumberValue : Value
	{
		public int Value { get; private set; }

		public NumberValue(int value)
		{
			Value = value;
		}

		public override string ToString()
		{
			return Value.ToString(CultureInfo.InvariantCulture);
		}
	}

	internal class DateValue : Value
	{
		public DateTime Value { get; set; }

		/// <summary>
		/// The base versions throw NotSupportedException. Each date token overrides them and
		/// returns a new token instead of changing this one.
		/// </summary>
		public virtual DateValue Add(NumberValue numberValue)
		{
			throw new NotSupportedException();
		}

		public virtual DateValue Substract(NumberValue numberValue)
		{
			throw new NotSupportedException();
		}

		public override string ToString()
		{
			// Seven fractional digits are cut to three, so an end token such as 2024-02-29
			// 23:59:59.9999999 prints as 2024-02-29 23:59:59.999.
			return Value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Used to create a instance of overloaded value.
		/// </summary>
		protected virtual DateValue CreateBinaryOperationResult()
		{
			throw new NotSupportedException();
		}
    }

	/// <summary>
	/// Returns the current UTC date for any shift, so every financial-period token evaluates to
	/// today's date while this is in use.
	/// </summary>
	public class FinancialPeriodManagerStub : IFinancialPeriodManager
	{
		public DateTime GetCurrentFinancialPeriodStart(int shift)
		{
			return DateTime.UtcNow.Date;
		}

		public DateTime GetCurrentFinancialPeriodEnd(int shift)
		{
			return DateTime.UtcNow.Date;
		}
	}

	internal class FinancialPeriodStart : Today
	{
		protected readonly IFinancialPeriodManager financialPeriodManager;

		public FinancialPeriodStart(ITodayUtc today, IFinancialPeriodManager financialPeriodManager) : base(today)
		{
			this.financialPeriodManager = financialPeriodManager;
			// The period that contains today is shift 0. Add passes +n and Substract passes -n to
			// the same manager call.
			Value = financialPeriodManager.GetCurrentFinancialPeriodStart(0);
		}

		public override DateValue Add(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			// The new token's constructor first queries shift 0, and then the initializer replaces
			// Value. The shift is counted from the current period, not from this token's Value.
			return new FinancialPeriodStart(Todayer, financialPeriodManager) { Value = financialPeriodManager.GetCurrentFinancialPeriodStart(numberValue.Value) };
		}

		public override DateValue Substract(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return new FinancialPeriodStart(Todayer, financialPeriodManager) { Value = financialPeriodManager.GetCurrentFinancialPeriodStart(-numberValue.Value) };
		}
	}

	internal class FinancialPeriodEnd : FinancialPeriodStart
	{
		public FinancialPeriodEnd(ITodayUtc today, IFinancialPeriodManager financialPeriodManager) : base(today, financialPeriodManager)
		{
			// Overwrites the period start that the base constructor just stored; that constructor
			// has already assigned financialPeriodManager.
			Value = this.financialPeriodManager.GetCurrentFinancialPeriodEnd(0);
		}

		public override DateValue Add(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return new FinancialPeriodEnd(Todayer, financialPeriodManager) { Value = financialPeriodManager.GetCurrentFinancialPeriodEnd(numberValue.Value) };
		}

		public override DateValue Substract(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return new FinancialPeriodEnd(Todayer, financialPeriodManager) { Value = financialPeriodManager.GetCurrentFinancialPeriodEnd(-numberValue.Value) };
		}
	}

	internal class MonthStart : Today
	{
		protected const int MONTH_FIRST_DAY = 1;

		protected DateTime MonthStartUtc
		{
			get
			{
				var todayUtcValue = Todayer.TodayUtc;
				return new DateTime(todayUtcValue.Year, todayUtcValue.Month, MONTH_FIRST_DAY);
			}
		}

		public MonthStart(ITodayUtc today) : base(today)
		{
			Value = MonthStartUtc;
		}

		public override DateValue Add(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return AddMonths(numberValue.Value);
		}

		public override DateValue Substract(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return AddMonths(-numberValue.Value);
		}

		protected virtual DateValue AddMonths(int months)
		{
			// The shifted date goes back through a TodayConstant so that the target month's start
			// is recomputed from it; for example, 2024-03-01 plus 2 gives 2024-05-01. The returned
			// token keeps the real today source.
			var newValue = new MonthStart(new TodayConstant(Value.AddMonths(months))).Value;
			return new MonthStart(Todayer) { Value = newValue };
		}
	}

	internal class MonthEnd : MonthStart
	{
		private DateTime MonthEndUtc
		{
			get
			{
				var monthEnd = MonthStartUtc;
				monthEnd = monthEnd.AddMonths(1);
				// One tick before the next month's first day: today 2024-02-10 gives 2024-02-29
				// 23:59:59.9999999.
				return monthEnd.AddTicks(-1);
			}
		}

		public MonthEnd(ITodayUtc today) : base(today)
		{
			Value = MonthEndUtc;
		}

		protected override DateValue AddMonths(int months)
		{
			// The recomputation is needed because AddMonths clamps the day. The end of April plus
			// 1 lands on 2024-05-30 23:59:59.9999999, and MonthEnd of that date restores
			// 2024-05-31 23:59:59.9999999.
			var newValue = new MonthEnd(new TodayConstant(Value.AddMonths(months))).Value;
			return new MonthEnd(Todayer) { Value = newValue };
		}
	}

	internal class QuarterStart : Today
	{
		protected const int QUARTERS_IN_YEAR = 4;
		
		/// <summary>
		/// The latest quarter start not after today; for example, 2024-05-10 gives 2024-04-01.
		/// Entry 0 is 1 January of today's year, so at least one start always qualifies.
		/// </summary>
		private DateTime QuarterStartUtc => quartersStart.Last(quarter => Todayer.TodayUtc >= quarter);

		protected DateTime[] quartersStart = new DateTime[QUARTERS_IN_YEAR];

		public QuarterStart(ITodayUtc today) : base(today)
		{
			CalculateQuartersStartDates();
			Value = QuarterStartUtc;
		}

		public override DateValue Substract(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return SubstractQuarters(numberValue.Value, quartersStart);
		}

		public override DateValue Add(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return AddQuarters(numberValue.Value, quartersStart);
		}

		protected DateValue SubstractQuarters(int quarters, DateTime[] allQuarters)
		{
			int yearsDifference, quartersDifference;

			// Matched by month, so a Value from another year, such as a result shifted before, is
			// found too; yearOffset carries that year over.
			int currentQuarterOrder = Array.FindIndex(allQuarters, quarter => quarter.Month == Value.Month);
			int yearOffset = Value.Year - allQuarters[currentQuarterOrder].Year;

			if(currentQuarterOrder >= quarters)
			{
				yearsDifference = 0;
				quartersDifference = currentQuarterOrder - quarters;
			}
			else
			{
				// Crosses into earlier years. From index 1 (April) minus 2, yearsDifference is
				// (2-1-1)/4+1 = 1 and quartersDifference is ((4-2)+1)%4 = 3, so 2024-04-01 becomes
				// 2023-10-01. Minus 5 gives 2023-01-01.
				yearsDifference = (quarters - currentQuarterOrder - 1) / QUARTERS_IN_YEAR + 1;
				quartersDifference = (((QUARTERS_IN_YEAR - quarters % QUARTERS_IN_YEAR) + currentQuarterOrder) % QUARTERS_IN_YEAR);
			}

			DateTime newdate = allQuarters[quartersDifference].AddYears(yearOffset - yearsDifference);
			var result = CreateBinaryOperationResult();
			result.Value = newdate;
			return result;
		}

		protected DateValue AddQuarters(int quarters, DateTime[] allQuarters)
		{
			int currentQuarterOrder = Array.FindIndex(allQuarters, quarter => quarter.Month == Value.Month);

			// The index and the year carry come from one sum, plus Value's year offset. From
			// 2024-10-01 (index 3) plus 2, the index is 5 % 4 = 1 and the carry is 5 / 4 = 1 year,
			// so the result is 2025-04-01.
			int quarterIndex = (currentQuarterOrder + quarters) % QUARTERS_IN_YEAR;
			int yearsDifference = (currentQuarterOrder + quarters) / QUARTERS_IN_YEAR
				+ (Value.Year - allQuarters[currentQuarterOrder].Year);

			DateTime newdate = allQuarters[quarterIndex].AddYears(yearsDifference);
			var result = CreateBinaryOperationResult();
			result.Value = newdate;
			return result;
		}

		private void CalculateQuartersStartDates()
		{
			var today = Todayer.TodayUtc;
			// The invariant culture uses the Gregorian calendar, so this is 12 / 4 = 3, giving
			// starts on 1 January, April, July and October.
			int monthsInQuarter = CultureInfo.InvariantCulture.Calendar.GetMonthsInYear(today.Year) / QUARTERS_IN_YEAR;

			quartersStart[0] = new YearStart(Todayer).Value;

			for(int i = 1; i < QUARTERS_IN_YEAR; i++)
			{
				quartersStart[i] = quartersStart[i - 1].AddMonths(monthsInQuarter);
			}
		}

		/// <summary>
		/// Builds a token anchored to the same today source; the caller then overwrites its Value
		/// with the shifted date.
		/// </summary>
		protected override DateValue CreateBinaryOperationResult()
		{
			return new QuarterStart(Todayer);
		}
	}

	internal class QuarterEnd : QuarterStart
	{
		/// <summary>
		/// The earliest quarter end on or after today; for example, 2024-06-30 gives 2024-06-30
		/// 23:59:59.9999999.
		/// </summary>
		private DateTime QuarterEndUtc => _quartersEnd.First(quarter => Todayer.TodayUtc <= quarter);

		/// <summary>
		/// Field initializers run before the base constructor, so this array exists while
		/// QuarterStart's constructor runs. It is filled afterwards from quartersStart.
		/// </summary>
		protected DateTime[] _quartersEnd = new DateTime[QUARTERS_IN_YEAR];

		public QuarterEnd(ITodayUtc today) : base(today)
		{
			CalculateQuartersEndDates();
			Value = QuarterEndUtc;
		}

		public override DateValue Add(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return AddQuarters(numberValue.Value, _quartersEnd);
		}

		public override DateValue Substract(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return SubstractQuarters(numberValue.Value, _quartersEnd);
		}

		private void CalculateQuartersEndDates()
		{
			for(int i = 0; i < QUARTERS_IN_YEAR - 1; i++)
			{
				_quartersEnd[i] = quartersStart[i + 1].AddTicks(-1);
			}

			// 1 January minus one tick falls in the previous year, and AddYears(1) moves it to 31
			// December 23:59:59.9999999 of today's year.
			_quartersEnd[QUARTERS_IN_YEAR - 1] = quartersStart[0].AddTicks(-1).AddYears(1);
		}

		protected override DateValue CreateBinaryOperationResult()
		{
			return new QuarterEnd(Todayer);
		}
	}

	public class TodayUTC: ITodayUtc
    {
		public DateTime TodayUtc => DateTime.UtcNow.Date;
    }

	/// <summary>
	/// Pins a fixed date as "today", so the period constructors can recompute a boundary around any
	/// date.
	/// </summary>
	internal class TodayConstant : ITodayUtc
	{
		private readonly DateTime _today;
		public DateTime TodayUtc => _today;

		public TodayConstant(DateTime todayUtc)
		{
			_today = todayUtc;
		}
	}
	internal class Today : DateValue
	{
		/// <summary>
		/// Kept so that Add and Substract results, and any recomputation, use the same today source
		/// as this token.
		/// </summary>
		public ITodayUtc Todayer { get; set; }

		public Today(ITodayUtc today)
		{
			Todayer = today;
			Value = today.TodayUtc;
		}
		protected void CheckNegativeArgument(NumberValue numberValue)
		{
			// Zero is allowed and gives an equal value. Negative amounts throw ArgumentException,
			// because Substract already supplies the minus sign.
			if (numberValue.Value < 0)
			{
				throw new ArgumentException("The value can't be negative.");
			}
		}

		public override DateValue Add(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return AddDays(numberValue.Value);
		}

		public override DateValue Substract(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return AddDays(-numberValue.Value);
		}

		private DateValue AddDays(int days)
		{
			return new Today(Todayer) { Value = Value.AddDays(days) };
		}
	}

	internal class WeekStart : Today
	{
		protected readonly static int DAYS_IN_WEEK = Enum.GetValues(typeof(DayOfWeek)).Length;

		protected DateTime WeekStartUtc
		{
			get
			{
				var todayUtc = Todayer.TodayUtc;
				// Walks back at most six days to the current culture's FirstDayOfWeek, so the
				// result depends on the thread's culture. A Wednesday gives the Monday before when
				// weeks start on Monday, and the Sunday before when they start on Sunday.
				while (todayUtc.DayOfWeek != CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek)
				{
					todayUtc = todayUtc.AddDays(-1);
				}

				return todayUtc;
			}
		}

		public WeekStart(ITodayUtc today) : base(today)
		{
			Value = WeekStartUtc;
		}

		public override DateValue Add(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return AddWeeks(numberValue.Value);
		}

		public override DateValue Substract(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return AddWeeks(-numberValue.Value);
		}

		private DateValue AddWeeks(int weeks)
		{
			var result = CreateBinaryOperationResult();
			// Shifts by whole weeks from Value without recomputing the boundary. Multiples of 7
			// days keep the same weekday and time of day.
			result.Value = Value.AddDays(weeks * DAYS_IN_WEEK);
			return result;
		}

		protected override DateValue CreateBinaryOperationResult()
		{
			return new WeekStart(Todayer);
		}
	}

	internal class WeekEnd : WeekStart
	{
		private readonly int DAYS_FROM_WEEK_START_TO_WEEK_END = DAYS_IN_WEEK - 1;

		private DateTime WeekEndUtc
		{
			get
			{
				var weekEndUtc = WeekStartUtc;
				// The week start plus seven days, minus one tick: a Monday start gives Sunday
				// 23:59:59.9999999.
				weekEndUtc = weekEndUtc.AddDays(DAYS_FROM_WEEK_START_TO_WEEK_END + 1);
				return weekEndUtc.AddTicks(-1);
			}
		}

		public WeekEnd(ITodayUtc today) : base(today)
		{
			Value = WeekEndUtc;
		}

		protected override DateValue CreateBinaryOperationResult()
		{
			return new WeekEnd(Todayer);
		}
	}

	internal class YearStart : MonthStart
	{
		private const int YEAR_FIRST_MONTH = 1;

		protected DateTime YearStartUtc
		{
			get
			{
				int year = Todayer.TodayUtc.Year;
				// 1 January of today's year; the YearStart constructor overwrites the month start
				// that MonthStart's constructor set.
				return new DateTime(year, YEAR_FIRST_MONTH, MONTH_FIRST_DAY);
			}
		}

		public YearStart(ITodayUtc today) : base(today)
		{
			Value = YearStartUtc;
		}

		public override DateValue Add(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return AddYears(numberValue.Value);
		}

		public override DateValue Substract(NumberValue numberValue)
		{
			CheckNegativeArgument(numberValue);
			return AddYears(-numberValue.Value);
		}

		/// <summary>
		/// Value.AddYears alone is enough, because 1 January and 31 December exist in every year,
		/// so nothing is recomputed as MonthEnd does.
		/// </summary>
		protected virtual DateValue AddYears(int years)
		{
			var result = CreateBinaryOperationResult();
			result.Value = Value.AddYears(years);
			return result;
		}

		protected override DateValue CreateBinaryOperationResult()
		{
			return new YearStart(Todayer);
		}
	}

	internal class YearEnd : YearStart
	{
		private DateTime YearEndUtc
		{
			get
			{
				var yearEndUtc = YearStartUtc;
				yearEndUtc = yearEndUtc.AddYears(1);
				return yearEndUtc.AddTicks(-1);
			}
		}

		public YearEnd(ITodayUtc today) : base(today)
		{
			Value = YearEndUtc;
		}

		protected override DateValue CreateBinaryOperationResult()
		{
			return new YearEnd(Todayer);
		}
	}
}
