/*
 * Gives default values for TypeCode values, tells numeric type codes apart, and parses or compares
 * strings as typed values. DefaultValue and the object form of IsNumeric both rest on
 * IsNumeric(TypeCode). TryParse(Type) turns the type into a TypeCode and hands off to
 * TryParse(TypeCode). CompareValueWithString parses the string as the runtime type of the value it
 * is given, then calls CompareTo. Every parse passes the caller's format provider:
 * NumberStyles.Integer for integer types, Number for decimal, and Float plus AllowThousands for
 * float and double.
 */
using System;
using System.Data.SqlTypes;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace JALMEFEN.Common
{
	public static class TypeHelper
	{
		/// <summary>
		/// Returns a boxed default for each type code. Numeric codes get zero converted to that
		/// exact type, so Int64 yields a long 0 rather than an int, and unboxing it as long works.
		/// </summary>
		public static object DefaultValue(TypeCode type)
		{ 
            object value = null;
			if (IsNumeric(type))
			{
                value = Convert.ChangeType(0, type);
			}
			else
			{
				switch (type)
				{
					case TypeCode.Boolean:
                        value = false;
						break;
					case TypeCode.Char:
                        value = '\0';
						break;
					case TypeCode.String:
                        value = string.Empty;
						break;
					case TypeCode.DateTime:
                        // Depends on the clock: each call returns the current local date at
                        // midnight.
                        value = DateTime.Today;
                        break;
                    case TypeCode.DBNull:
                        value = DBNull.Value;
                        break;
                    // Empty, Object, SByte and any other unlisted code leave value null.
                    default:
                        break;
                    }
			}
            return value;
		}

        /// <summary>
        /// Ten codes count as numeric; SByte and Char are not among them, so both return false.
        /// </summary>
        public static bool IsNumeric(TypeCode type)
        {
            bool isNumeric = false;
            switch (type)
            {
                case TypeCode.Byte:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    isNumeric = true;
                    break;
            }
            return isNumeric;
        }

        /// <summary>
        /// Extension on object that classifies by the runtime type. Null gives false, and
        /// NotNullWhen(true) lets flow analysis treat value as non-null after a true result.
        /// </summary>
        private static bool IsNumeric([NotNullWhen(true)]this object value)
        {
            if (value == null) return false;
            return IsNumeric(Type.GetTypeCode(value.GetType()));
        }

        /// <summary>
        /// Проверяет на числовой тип или на DateTime
        /// </summary>
        internal static bool IsNumericOrDate([NotNullWhen(true)]this object value)
        {
            // A boxed 5m or a DateTime gives true; the string "5" gives false, since only the
            // runtime type is checked, not the contents.
            return value != null && (IsNumeric(value) || value is DateTime);
        }

        /// <summary>
        /// Type.GetTypeCode reports an enum's underlying type code, so an enum with an int base
        /// parses as Int32. Nullable&lt;int&gt; reports Object, so the string comes back unchanged.
        /// </summary>
        public static object TryParse(string value, Type conversionType, IFormatProvider formatProvider)
        {
            return TryParse(value, Type.GetTypeCode(conversionType), formatProvider);
        }

        /// <summary>
        /// Returns a boxed value of the requested type, or the input string itself for String and
        /// Object. It returns null when the input is null, when parsing fails, or when the code is
        /// DBNull, Empty or not listed.
        /// </summary>
        public static object TryParse(string value, TypeCode typeCode, IFormatProvider formatProvider)
        {
            if (value == null && typeCode == TypeCode.String)
                return null;

			if (value == null && (typeCode == TypeCode.Empty || typeCode == TypeCode.Object))
				return null;


			// Every null input ends here or above, so no parser below receives null.
			if (value == null)
			{
				return null;
			}

            switch (typeCode)
            {
                case TypeCode.Boolean:
                    bool rBool;
                    // Boolean.TryParse ignores the format provider and takes "true" or "false" in
                    // any letter case, with surrounding whitespace allowed.
                    if (Boolean.TryParse(value, out rBool))
                        return rBool;
                    break;
                case TypeCode.Char:
                    char rChar;
                    // Succeeds only when the string is exactly one character long.
                    if (Char.TryParse(value, out rChar))
                        return rChar;
                    break;
                case TypeCode.Byte:
                    Byte rByte;
                    // NumberStyles.Integer allows surrounding whitespace and a leading sign but no
                    // group separators, so "1,000" fails. "300" overflows Byte and also fails,
                    // ending at the final return null.
                    if (Byte.TryParse(value, NumberStyles.Integer, formatProvider, out rByte))
                        return rByte;
                    break;
                case TypeCode.DateTime:
                    DateTime rDateTime;
                    if (DateTime.TryParse(value, formatProvider, DateTimeStyles.None, out rDateTime))
                        return rDateTime;
                    break;
                case TypeCode.Decimal:
                    decimal rDecimal;
                    // NumberStyles.Number accepts group separators and a decimal point but no
                    // exponent: "1e3" fails here, yet it parses to 1000 as a double below.
                    if (Decimal.TryParse(value, NumberStyles.Number, formatProvider, out rDecimal))
                        return rDecimal;
                    break;
                case TypeCode.Double:
                    double rDouble;
                    // Float with AllowThousands takes exponents and group separators, so
                    // "1,234.5e1" under the invariant culture gives 12345.
                    if (Double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, formatProvider, out rDouble))
                        return rDouble;
                    break;
                case TypeCode.Int16:
                    Int16 rInt16;
                    if (Int16.TryParse(value, NumberStyles.Integer, formatProvider, out rInt16))
                        return rInt16;
                    break;
                case TypeCode.Int32:
                    Int32 rInt32;
                    if (Int32.TryParse(value, NumberStyles.Integer, formatProvider, out rInt32))
                        return rInt32;
                    break;
                case TypeCode.Int64:
                    Int64 rInt64;
                    if (Int64.TryParse(value, NumberStyles.Integer, formatProvider, out rInt64))
                        return rInt64;
                    break;
                case TypeCode.SByte:
                    SByte rSByte;
                    if (SByte.TryParse(value, NumberStyles.Integer, formatProvider, out rSByte))
                        return rSByte;
                    break;
                case TypeCode.Single:
                    float rSingle;
                    if (Single.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, formatProvider, out rSingle))
                        return rSingle;
                    break;
                case TypeCode.UInt16:
                    UInt16 rUInt16;
                    if (UInt16.TryParse(value, NumberStyles.Integer, formatProvider, out rUInt16))
                        return rUInt16;
                    break;
                case TypeCode.UInt32:
                    UInt32 rUInt32;
                    if (UInt32.TryParse(value, NumberStyles.Integer, formatProvider, out rUInt32))
                        return rUInt32;
                    break;
                case TypeCode.UInt64:
                    UInt64 rUInt64;
                    if (UInt64.TryParse(value, NumberStyles.Integer, formatProvider, out rUInt64))
                        return rUInt64;
                    break;
				case TypeCode.String:
					return value;
				case TypeCode.Object:
					return value;
				case TypeCode.DBNull:
		            return null;
                case TypeCode.Empty:
                    return null;
                default:
                 return null;
             }

            // Reached only after a listed numeric, date, Boolean or Char parse fails.
            return null;
        }

        /// <summary>
        /// Returns the sign of value.CompareTo on the parsed string, or 1 when the string cannot be
        /// parsed as the value's type. For an int 5, "7" gives -1, "5" gives 0 and "abc" gives 1.
        /// </summary>
        internal static int CompareValueWithString(object value, string strValue, IFormatProvider format)
        {
	        value.CheckIfNull(nameof(value));

            // The code comes from the value's own runtime type, so each unboxing cast below
            // matches exactly. A boxed long is parsed and compared as Int64, never as Int32.
            TypeCode typeCode = Type.GetTypeCode(value.GetType());

            switch (typeCode)
            {
                case TypeCode.Char:
                    char rChar;
                    if (!Char.TryParse(strValue, out rChar))
                        return 1;

                    return ((char)value).CompareTo(rChar);
                case TypeCode.SByte:
                    sbyte rSByte;
                    if (!SByte.TryParse(strValue, NumberStyles.Integer, format, out rSByte))
                        return 1;

                    return ((sbyte)value).CompareTo(rSByte);
                case TypeCode.Byte:
                    byte rByte;
                    if (!Byte.TryParse(strValue, NumberStyles.Integer, format, out rByte))
                        return 1;

                    return ((byte)value).CompareTo(rByte);
                case TypeCode.Int16:
                    Int16 rInt16;
                    if (!Int16.TryParse(strValue, NumberStyles.Integer, format, out rInt16))
                        return 1;

                    return ((Int16)value).CompareTo(rInt16);
                case TypeCode.UInt16:
                    UInt16 rUInt16;
                    if (!UInt16.TryParse(strValue, NumberStyles.Integer, format, out rUInt16))
                        return 1;

                    return ((UInt16)value).CompareTo(rUInt16);
                case TypeCode.Int32:
                    Int32 rInt32;
                    if (!Int32.TryParse(strValue, NumberStyles.Integer, format, out rInt32))
                        return 1;

                    return ((Int32)value).CompareTo(rInt32);
                case TypeCode.UInt32:
                    UInt32 rUInt32;
                    if (!UInt32.TryParse(strValue, NumberStyles.Integer, format, out rUInt32))
                        return 1;

                    return ((UInt32)value).CompareTo(rUInt32);
                case TypeCode.Int64:
                    Int64 rInt64;
                    if (!Int64.TryParse(strValue, NumberStyles.Integer, format, out rInt64))
                        return 1;

                    return ((Int64)value).CompareTo(rInt64);
                case TypeCode.UInt64:
                    UInt64 rUInt64;
                    if (!UInt64.TryParse(strValue, NumberStyles.Integer, format, out rUInt64))
                        return 1;

                    return ((UInt64)value).CompareTo(rUInt64);
                case TypeCode.Decimal:
                    decimal rDecimal;
                    if (!Decimal.TryParse(strValue, NumberStyles.Number, format, out rDecimal))
                        return 1;

                    return ((decimal)value).CompareTo(rDecimal);
                case TypeCode.Single:
                    Single rSingle;
                    if (!Single.TryParse(strValue, NumberStyles.Float | NumberStyles.AllowThousands, format, out rSingle))
                        return 1;

                    return ((Single)value).CompareTo(rSingle);
                case TypeCode.Double:
                    double rDouble;
                    if (!Double.TryParse(strValue, NumberStyles.Float | NumberStyles.AllowThousands, format, out rDouble))
                        return 1;

                    // Double.CompareTo orders NaN below every other value, including negative
                    // infinity.
                    return ((double)value).CompareTo(rDouble);
                case TypeCode.DateTime:
                    DateTime rDateTime;
                    if (!DateTime.TryParse(strValue, format, DateTimeStyles.None, out rDateTime))
                        return 1;

                    // DateTime.CompareTo compares ticks only, ignoring DateTimeKind.
                    return ((DateTime)value).CompareTo(rDateTime);
                default:
                    // Boolean, String, Object, DBNull and Empty codes are not handled and throw.
                    throw new NotSupportedException();
            }
        }
    }
}
