/*
 * Turns a day of the month into ordinal text. A day from 1 to 31 picks a pattern from the Days
 * table. That pattern goes through PXCommonLocalizer.Localize with the DateMessages type name, and
 * string.Format fills the day number into its {0} slot.
 */
namespace JALMEFEN.Common
{
	public static class DateHelper
	{
	    public static string GetOrdinalForDay(int day)
	    {
            // The bounds 1 to 31 keep Days[day] in range; day 0, negative days and days of 32 or
            // more take the other branch instead of indexing the table.
            if (0 < day && day < 32)
            {
                return string.Format(PXCommonLocalizer.Localize(Days[day], typeof(DateMessages).ToString()), day);
            }
            return string.Format(PXCommonLocalizer.Localize("", typeof(DateMessages).ToString()), day);
	    }

        #region Localization dictionaries

	    /// <summary>
	    /// Indexed by day number, so slot 0 is padding and day 23 maps to "{0}rd". Days 11 to 13
	    /// use "th", while 21 to 23 and 31 follow their last digit.
	    /// </summary>
	    public static string[] Days = 
            {
                /* 0 */ "", 
                /* 1 */ "{0}st", 
                /* 2 */ "{0}nd", 
                /* 3 */ "{0}rd", 
                /* 4 */ "{0}th", 
                /* 5 */ "{0}th", 
                /* 6 */ "{0}th", 
                /* 7 */ "{0}th", 
                /* 8 */ "{0}th", 
                /* 9 */ "{0}th", 
                /* 10 */ "{0}th",
                /* 11 */ "{0}th",
                /* 12 */ "{0}th",
                /* 13 */ "{0}th",
                /* 14 */ "{0}th",
                /* 15 */ "{0}th",
                /* 16 */ "{0}th",
                /* 17 */ "{0}th",
                /* 18 */ "{0}th",
                /* 19 */ "{0}th",
                /* 20 */ "{0}th",
                /* 21 */ "{0}st",
                /* 22 */ "{0}nd",
                /* 23 */ "{0}rd",
                /* 24 */ "{0}th",
                /* 25 */ "{0}th",
                /* 26 */ "{0}th",
                /* 27 */ "{0}th",
                /* 28 */ "{0}th",
                /* 29 */ "{0}th",
                /* 30 */ "{0}th",
                /* 31 */ "{0}st"
            };

        #endregion
    }
}
