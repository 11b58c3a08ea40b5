/*
 * Extension methods that turn loosely typed database cell values into nullable int, Guid, bool and
 * DateTime values. They return null instead of throwing when a value is missing or cannot be
 * converted. SafelyReadAt guards array reads the same way: a null row or an index outside the row
 * gives null, and each Parse method then passes that null on.
 */
using System;

using JALMEFEN.Common;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
    internal static class ParseUtils
    {
        /// <returns>
        /// Array element at the specified index, or null if index is invalid.
        /// </returns>
        public static object SafelyReadAt(this object[] array, int index)
        {
            if (array is null || index < 0 || index >= array.Length)
            {
                return null;
            }
            return array[index];
        }

        /// <summary>
        /// Native int, short and byte values are widened directly. A long is accepted only if it
        /// fits in an int, so 5L gives 5 while 3000000000L gives null.
        /// </summary>
        public static int? ParseAsInt(this object value)
        {
            if (value is int intValue)
            {
                return intValue;
            }
            if (value is string stringValue)
            {
                // "42" gives 42, while "4.2", "abc" or an out-of-range number give null.
                return int.TryParse(stringValue, out int parsedValue) ? (int?)parsedValue : null;
            }
            if (value is long longValue)
            {
                if (longValue >= int.MinValue && longValue <= int.MaxValue)
                {
                    return (int)longValue;
                }
                else
                {
                    return null;
                }
            }
            if (value is short shortValue)
            {
                return shortValue;
            }
            if (value is byte byteValue)
            {
                return byteValue;
            }
            if (value is null)
            {
                return null;
            }
            // Fallback option to avoid exceptions under pathological circumstances:
            return Int32.TryParse(value.ToString(), out int result) ? (int?)result : null;
        }

        public static Guid? ParseAsGuid(this object value)
        {
            if (value is Guid guidValue)
            {
                return guidValue;
            }

            // A value that is neither a Guid nor a string is parsed from its ToString text, so a
            // Guid held in some other type still converts. A null value yields a null string and
            // therefore a null result.
            string stringValue = value as string ?? value?.ToString();
            return stringValue.IsNullOrWhiteSpace() || !Guid.TryParse(stringValue, out Guid parsedValue)
                ? null
                : (Guid?)parsedValue;
        }

        public static bool? ParseAsBool(this object value)
        {
            if (value is bool boolValue)
            {
                return boolValue;
            }

            string stringValue = value as string ?? value?.ToString();
            // Boolean.TryParse accepts only "True" or "False", ignoring case and surrounding
            // spaces, so "1" or "yes" give null.
            return stringValue.IsNullOrWhiteSpace() || !Boolean.TryParse(stringValue, out bool parsedValue)
                ? null
                : (bool?)parsedValue;
        }

        public static DateTime? ParseAsDateTime(this object value)
        {
            if (value is DateTime dateTimeValue)
            {
                return dateTimeValue;
            }

            string stringValue = value as string ?? value?.ToString();
            // DateTime.TryParse uses the current culture, so the same text can parse differently,
            // or fail, under different culture settings.
            return stringValue.IsNullOrWhiteSpace() || !DateTime.TryParse(stringValue, out DateTime parsedValue)
                ? null
                : (DateTime?)parsedValue;
        }
    }
}
