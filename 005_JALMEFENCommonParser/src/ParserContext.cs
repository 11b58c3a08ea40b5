/*
 * Holds the state an expression evaluator reads and the built-in functions it can call. Each
 * instance keeps a name-to-value dictionary of custom properties, edited through the indexer,
 * RegisterProperty, UnregisterProperty, CopyProperties and Assign, and a change clears the cached
 * Properties descriptor collection. A static dictionary of external objects is shared by every
 * instance and guarded by a flag. The function methods take a FunctionContext whose FormatProvider
 * steers culture-sensitive conversions, and most check their arguments through the Check*Property
 * helpers, which let null or empty values through so the function can return a typed null. Clock
 * functions and LineNbr are left for derived classes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace JALMEFEN.Common.Parser
{
	/// <summary>
	/// Abstract: derived contexts supply Now, NowUTC, Today, TodayUTC and LineNbr, and may override
	/// SubstringIsOneBased and the virtual helpers IsNull, IIf, NullIf and Switch.
	/// </summary>
	public abstract class ParserContext
	{
		#region Ctor

		public ParserContext()
		{
			// Every instance starts with its own empty store; the default comparer makes keys
			// case-sensitive.
			this.CustomProperties = new Dictionary<string, object>();
		}

		#endregion

		#region Properties

		protected Dictionary<string, object> CustomProperties { get; set; }

		/// <summary>
		/// Static, so one dictionary is shared by all ParserContext instances; it is created lazily
		/// by RegisterExternalObject.
		/// </summary>
		protected static Dictionary<string, object> ExternalObjects { get; set; }

		/// <summary>
		/// Cached descriptor collection; this class only ever sets it to null. When non-null,
		/// RegisterProperty uses it to reject names that belong to built-in properties.
		/// </summary>
		protected PropertyDescriptorCollection Properties { get; set; }

		// to speed up, suppose that removal is always rare
		private static bool hasExternalObjects;
		/// <summary>
		/// Set true by any registration and recomputed on removal, so GetExternalObject can skip
		/// the dictionary while nothing is registered.
		/// </summary>
		public static bool HasExternalObjects
		{
			get
			{
				return hasExternalObjects;
			}
			protected set
			{
				hasExternalObjects = value;
			}
		}

		#endregion

		#region Indexer

		private const string _registerErr =
			"The '{0}' property is internal and cannot be modified from outside the ExpressionContext class.";

		private const string _noPropertyErr =
			"No such custom property: '{0}'";

		/// <summary>
		/// Reading an unregistered name throws ArgumentException; writing goes through
		/// RegisterProperty and so obeys its rules.
		/// </summary>
		public object this[string name]
		{
			get
			{
				if (!this.CustomProperties.ContainsKey(name))
					throw new ArgumentException(string.Format(_noPropertyErr, name));

				// PageOf must itself be registered to reach this point, since the lookup above is
				// case-sensitive; with PageIndex 3 and PageCount 10 the result is the localized
				// "{0} of {1}" filled as "3 of 10" rather than the stored PageOf value.
				if (string.Equals("PageOf", name, StringComparison.OrdinalIgnoreCase)
					&& CustomProperties.ContainsKey("PageIndex")
					&& CustomProperties.ContainsKey("PageCount")
					)
					return string.Format(PXCommonLocalizer.LocalizeMessage("{0} of {1}"), CustomProperties["PageIndex"], CustomProperties["PageCount"]);

				return this.CustomProperties[name];
			}
			set { this.RegisterProperty(name, value); }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Adds a new name or overwrites an existing one. A name that Properties describes with
		/// anything other than a CustomDescriptor is treated as built-in and refused with
		/// InvalidOperationException; with no cached collection there is nothing to check against.
		/// </summary>
		public void RegisterProperty(string name, object value)
		{
			PropertyDescriptorCollection properties = this.Properties;
			if (properties != null && properties[name] != null &&
			    !(properties[name] is CustomDescriptor))
			{
				throw new InvalidOperationException(string.Format(_registerErr, name));
			}
			this.CustomProperties[name] = value;
			// Dropping the cache makes the next consumer rebuild descriptors that include the new
			// name.
			this.Properties = null;
		}

		public bool HasProperty(string name)
		{
			return this.CustomProperties.ContainsKey(name);
		}

		/// <summary>
		/// Returns null both for an unknown name and for a name registered with a null target, so
		/// callers cannot tell these apart.
		/// </summary>
		public static object GetExternalObject(string name)
		{
			return hasExternalObjects && ExternalObjects != null && ExternalObjects.ContainsKey(name) ? ExternalObjects[name] : null;
		}

		/// <summary>
		/// Exposes one custom property as a read-only descriptor of the given type; GetValue reads
		/// the owner's dictionary by Name each time, while SetValue and ResetValue do nothing.
		/// </summary>
		protected class CustomDescriptor : PropertyDescriptor
		{
			private Type type;

			public CustomDescriptor(string name, Type type, Attribute[] attr) : base(name, attr)
			{
				this.type = type;
			}

			public override Type ComponentType => typeof(ParserContext);

			public override bool IsReadOnly => true;

			public override Type PropertyType => this.type;

			public override bool CanResetValue(object component)
			{
				return false;
			}

			public override object GetValue(object component)
			{
				return ((ParserContext)component).CustomProperties[this.Name];
			}

			public override void ResetValue(object component)
			{
			}

			public override void SetValue(object component, object value)
			{
			}

			public override bool ShouldSerializeValue(object component)
			{
				return false;
			}
		}

		/// <summary>
		/// Imports the "$"-prefixed properties of another context under "$prefix_": with prefix
		/// "sub", a source key "$total" becomes "$sub_total", and source keys without "$" are
		/// skipped. Earlier imports under the same prefix are removed first, so names missing from
		/// the new source do not linger. Each import passes through RegisterProperty, so a clash
		/// with a built-in property throws partway through.
		/// </summary>
		public void CopyProperties(string prefix, ParserContext from)
		{
			string importedPrefix = "$" + prefix + "_";
			// własności
			foreach (KeyValuePair<string, object> item in CustomProperties.ToDictionary())
			{
				// The loop enumerates the result of ToDictionary() while UnregisterProperty
				// removes from CustomProperties; removing from a Dictionary while enumerating that
				// same Dictionary would throw.
				if (item.Key.StartsWith(importedPrefix))
					UnregisterProperty(item.Key);
			}
			foreach (KeyValuePair<string, object> item in from.CustomProperties)
			{
				if (item.Key.StartsWith("$"))
					RegisterProperty(importedPrefix + item.Key.Substring(1), item.Value);
			}
		}

		/// <summary>
		/// Unknown names are ignored and leave the descriptor cache in place.
		/// </summary>
		public void UnregisterProperty(string name)
		{
			if (CustomProperties.ContainsKey(name))
			{
				CustomProperties.Remove(name);
				this.Properties = null;
			}
		}

		public void UnregisterProperties()
		{
			if (CustomProperties.Count > 0)
			{
				CustomProperties.Clear();
				this.Properties = null;
			}
		}

		/// <summary>
		/// Overwrites any earlier object under the same name and turns the fast-path flag on.
		/// </summary>
		public static void RegisterExternalObject(string name, object target)
		{
			if (ExternalObjects == null)
				ExternalObjects = new Dictionary<string, object>();
			ExternalObjects[name] = target;
			HasExternalObjects = true;
		}

		public static void UnregisterExternalObject(string name)
		{
			if (ExternalObjects != null && ExternalObjects.ContainsKey(name))
			{
				ExternalObjects.Remove(name);
				// The flag falls back to false only once the last external object is removed.
				HasExternalObjects = ExternalObjects.Count > 0;
			}
		}

		#endregion

		#region Conversion

		/// <summary>
		/// Doubles and decimals are true when non-zero, Int16 and Int32 when non-zero, strings go
		/// through bool.Parse (which accepts "true"/"false" in any case and throws FormatException
		/// otherwise), and any other data type raises a conversion error.
		/// </summary>
		public object CBool(FunctionContext context, object value)
		{
			switch (ParserTypeHelper.GetDataType(value.GetType()))
			{
				case DataType.Double:
					return !(((double)value) == 0D);
				case DataType.Decimal:
					// The constant is zero with scale 1; decimal equality ignores scale, so 0, 0.0
					// and 0.00 all give false.
					return !(((decimal)value) == new decimal(0, 0, 0, false, 1));
				case DataType.String:
					return bool.Parse((string)value);
				case DataType.Int16:
				case DataType.Int32:
					return Convert.ToInt32(value) != 0;
				case DataType.Boolean:
					return (bool)value;
				default:
					throw ExpressionException.DataValueConvertion(value, typeof(bool), null);
			}
		}

		/// <summary>
		/// These conversions use context.FormatProvider, so for example the text "1,5" becomes 1.5
		/// under a culture with a comma decimal separator and fails or reads differently under the
		/// invariant culture.
		/// </summary>
		public object CDate(FunctionContext context, object value)
		{
			return Convert.ToDateTime(value, context.FormatProvider);
		}

		public object CStr(FunctionContext context, object value)
		{
			return Convert.ToString(value, context.FormatProvider);
		}

		public object CDbl(FunctionContext context, object value)
		{
			return Convert.ToDouble(value, context.FormatProvider);
		}

		public object CSng(FunctionContext context, object value)
		{
			return Convert.ToSingle(value, context.FormatProvider);
		}

		public object CDec(FunctionContext context, object value)
		{
			return Convert.ToDecimal(value, context.FormatProvider);
		}

		public object CInt(FunctionContext context, object value)
		{
			return Convert.ToInt32(value, context.FormatProvider);
		}

		public object CShort(FunctionContext context, object value)
		{
			return Convert.ToInt16(value, context.FormatProvider);
		}

		public object CLong(FunctionContext context, object value)
		{
			return Convert.ToInt64(value, context.FormatProvider);
		}

		#endregion

		#region Strings

		/// <summary>
		/// Only leading whitespace is removed; the value is first turned into text with the
		/// context's format provider.
		/// </summary>
		public object LTrim(FunctionContext context, object value)
		{
			string str = Convert.ToString(value, context.FormatProvider);
			if (str == null)
			{
				return string.Empty;
			}
			return str.TrimStart();
		}

		public object RTrim(FunctionContext context, object value)
		{
			string str = Convert.ToString(value, context.FormatProvider);
			if (str == null)
			{
				return string.Empty;
			}
			return str.TrimEnd();
		}

		public object Trim(FunctionContext context, object value)
		{
			string str = Convert.ToString(value, context.FormatProvider);
			if (str == null)
			{
				return string.Empty;
			}
			return str.Trim();
		}

		/// <summary>
		/// A format starting with "@" hands args[0] and the text after "@" to NameNode.FormatValue
		/// and ignores the other arguments; otherwise standard composite formatting applies, which
		/// uses the current culture rather than context.FormatProvider.
		/// </summary>
		public object Format(FunctionContext context, object formatStr, params object[] args)
		{
			string formatText = Convert.ToString(formatStr, context.FormatProvider);
			if (formatText != null)
			{
				if (formatText.StartsWith("@") && args.Length > 0)
				{
					return NameNode.FormatValue(args[0], formatText.Substring(1));
				}
				return string.Format(formatText, args);
			}
			return string.Empty;
		}

		public object UCase(FunctionContext context, object value)
		{
			string str = Convert.ToString(value, context.FormatProvider);
			if (str == null)
			{
				return string.Empty;
			}
			return str.ToUpper();
		}

		public object LCase(FunctionContext context, object value)
		{
			string str = Convert.ToString(value, context.FormatProvider);
			if (str == null)
			{
				return string.Empty;
			}
			return str.ToLower();
		}

		/// <summary>
		/// Returns a zero-based position or -1: InStr("hello", "l") gives 2. The search uses
		/// string.IndexOf(string), which compares culture-sensitively.
		/// </summary>
		public object InStr(FunctionContext context, object value, object findValue)
		{
			string s = Convert.ToString(value, context.FormatProvider);
			if (s != null)
			{
				string sFind = Convert.ToString(findValue, context.FormatProvider);
				return s.IndexOf(sFind);
			}
			return -1;
		}

		/// <summary>
		/// Searches from the end: InStrRev("hello", "l") gives 3.
		/// </summary>
		public object InStrRev(FunctionContext context, object value, object findValue)
		{
			string s = Convert.ToString(value, context.FormatProvider);
			if (s != null)
			{
				string sFind = Convert.ToString(findValue, context.FormatProvider);
				return s.LastIndexOf(sFind);
			}
			return -1;
		}

		public object Len(FunctionContext context, object value)
		{
			string str = Convert.ToString(value, context.FormatProvider);
			return (str != null) ? str.Length : 0;
		}

		/// <summary>
		/// The length must be an integer type; a null length is refused here instead of yielding
		/// null. A length past the end is clamped, so Left("abc", 5) gives "abc".
		/// </summary>
		public object Left(FunctionContext context, object value, object length)
		{
			// Is second argument is also provided?
			if (ParserTypeHelper.IsNullOrEmpty(this.CheckIntegerProperty("Left", length, 2)))
				throw ExpressionException.ArgumentTypeInteger("Left", 2);

			string str = Convert.ToString(value, context.FormatProvider);
			int len = Convert.ToInt32(length, context.FormatProvider);
			if (str != null && len > str.Length)
			{
				len = str.Length;
			}
			if (str == null)
			{
				return string.Empty;
			}
			return str.Substring(0, len);
		}

		/// <summary>
		/// Keeps the last characters: Right("hello", 3) takes from index 2 and gives "llo"; a
		/// length longer than the text makes the index negative, which is raised to 0 and returns
		/// the whole text.
		/// </summary>
		public object Right(FunctionContext context, object value, object length)
		{
			// Is second argument is also provided?
			if (ParserTypeHelper.IsNullOrEmpty(this.CheckIntegerProperty("Right", length, 2)))
				throw ExpressionException.ArgumentTypeInteger("Right", 2);

			string str = Convert.ToString(value, context.FormatProvider);
			int len = Convert.ToInt32(length, context.FormatProvider);
			if (!string.IsNullOrEmpty(str))
			{
				int index = str.Length - len;
				return str.Substring(((index > 0) ? index : 0));
			}
			return string.Empty;
		}

		/// <summary>
		/// Derived contexts can return true so Substring starts are counted from 1.
		/// </summary>
		public virtual bool SubstringIsOneBased
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Both start and length must be integer types. Traced with "hello", 2, 3: zero-based gives
		/// "llo"; one-based turns start 2 into index 1 and gives "ell". A one-based start of 0 is
		/// left at 0.
		/// </summary>
		public object Substring(FunctionContext context, object value, object start, object length)
		{
			// Parameters are given?
			if (ParserTypeHelper.IsNullOrEmpty(this.CheckIntegerProperty("Substring", start, 2)))
				throw ExpressionException.ArgumentTypeInteger("Substring", 2);

			if (ParserTypeHelper.IsNullOrEmpty(this.CheckIntegerProperty("Substring", length, 3)))
				throw ExpressionException.ArgumentTypeInteger("Substring", 3);

			string str = Convert.ToString(value, context.FormatProvider);
			int index = Convert.ToInt32(start, context.FormatProvider);
			int len = Convert.ToInt32(length, context.FormatProvider);

			// handle 1-based Substring
			if (this.SubstringIsOneBased && index > 0)
				index--;

			// Start is clamped to the string length, then length is clamped to the
			// remaining tail.
			if (str != null && index > str.Length)
			{
				index = str.Length;
			}
			if (str != null && len > str.Length - index)
			{
				len = str.Length - index;
			}
			if (str == null)
			{
				return string.Empty;
			}
			return str.Substring(index, len);
		}

		/// <summary>
		/// Every occurrence of the old text is replaced; a null value passes through as returned by
		/// Convert.ToString.
		/// </summary>
		public object Replace(FunctionContext context, object value, object oldVal, object newVal)
		{
			string str = Convert.ToString(value, context.FormatProvider);
			if (str != null)
			{
				string oldText = Convert.ToString(oldVal, context.FormatProvider);
				string newText = Convert.ToString(newVal, context.FormatProvider);
				return str.Replace(oldText, newText);
			}
			return str;
		}

		/// <summary>
		/// Width must be an integer type; the padding value goes through Convert.ToChar, so a
		/// one-character string or a numeric code is expected.
		/// </summary>
		public object PadRight(FunctionContext context, object value, object width, object paddingChar)
		{
			// Is paddingChar is also provided?
			if (ParserTypeHelper.IsNullOrEmpty(this.CheckIntegerProperty("PadRight", width, 2)))
				throw ExpressionException.ArgumentTypeInteger("PadRight", 2);

			string str = Convert.ToString(value, context.FormatProvider);
			if (str != null)
			{
				int pWidth = Convert.ToInt32(width, context.FormatProvider);
				char cPad = Convert.ToChar(paddingChar, context.FormatProvider);
				return str.PadRight(pWidth, cPad);
			}
			return str;
		}

		public object PadLeft(FunctionContext context, object value, object width, object paddingChar)
		{
			// Is paddingChar is also provided?
			if (ParserTypeHelper.IsNullOrEmpty(this.CheckIntegerProperty("PadLeft", width, 2)))
				throw ExpressionException.ArgumentTypeInteger("PadLeft", 2);

			string str = Convert.ToString(value, context.FormatProvider);
			if (str != null)
			{
				int pWidth = Convert.ToInt32(width, context.FormatProvider);
				char cPad = Convert.ToChar(paddingChar, context.FormatProvider);
				return str.PadLeft(pWidth, cPad);
			}
			return str;
		}

		/// <summary>
		/// Joins the text forms of all arguments, with null arguments contributing nothing.
		/// </summary>
		public object Concat(FunctionContext context, params object[] args)
		{
			return string.Concat(args);
		}

		#endregion

		#region Math

		/// <summary>
		/// Integer inputs come back as long and all other numerics as double, so Abs(-3) yields 3L
		/// while Abs(-3.5) yields 3.5.
		/// </summary>
		public object Abs(FunctionContext context, object value)
		{
			DataType type = this.CheckNumericProperty("Abs", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			if (ParserTypeHelper.IsInteger(type))
				return Math.Abs(Convert.ToInt64(value));

			return Math.Abs(Convert.ToDouble(value));
		}

		public object Floor(FunctionContext context, object value)
		{
			DataType type = this.CheckNumericProperty("Floor", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return Math.Floor(Convert.ToDouble(value));
		}

		public object Ceiling(FunctionContext context, object value)
		{
			DataType type = this.CheckNumericProperty("Ceiling", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return Math.Ceiling(Convert.ToDouble(value));
		}

		/// <summary>
		/// Midpoint values round away from zero: Round(2.5, 0) gives 3 and Round(-2.5, 0) gives -3,
		/// where the default banker's rounding would give 2 and -2. A null value yields null, but a
		/// null or non-integer decimals count throws.
		/// </summary>
		public object Round(FunctionContext context, object value, object decimals)
		{
			DataType type = this.CheckNumericProperty("Round", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			type = this.CheckIntegerProperty("Round", decimals, 2);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				throw ExpressionException.ArgumentTypeInteger("Round", 2);

			return Math.Round(Convert.ToDouble(value), Convert.ToInt32(decimals), MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// The result is always a double, even when both inputs are integers; a null in either
		/// argument yields null.
		/// </summary>
		public object Min(FunctionContext context, object value1, object value2)
		{
			DataType type = this.CheckNumericProperty("Min", value1, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			type = this.CheckNumericProperty("Min", value2, 2);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return Math.Min(Convert.ToDouble(value1), Convert.ToDouble(value2));
		}

		public object Max(FunctionContext context, object value1, object value2)
		{
			DataType type = this.CheckNumericProperty("Max", value1, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			type = this.CheckNumericProperty("Max", value2, 2);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return Math.Max(Convert.ToDouble(value1), Convert.ToDouble(value2));
		}

		/// <summary>
		/// A null base yields null, while a null exponent throws.
		/// </summary>
		public object Pow(FunctionContext context, object value, object pow)
		{
			DataType type = this.CheckNumericProperty("Pow", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			type = this.CheckNumericProperty("Pow", pow, 2);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				throw ExpressionException.ArgumentTypeNumeric("Pow", 2);

			return Math.Pow(Convert.ToDouble(value), Convert.ToDouble(pow));
		}

		#endregion

		#region Date Time

		public virtual object Now(FunctionContext context)
		{
			throw new NotImplementedException();
		}

		public virtual object NowUTC(FunctionContext context)
		{
			throw new NotImplementedException();
		}

		public virtual object Today(FunctionContext context)
		{
			throw new NotImplementedException();
		}

		public virtual object TodayUTC(FunctionContext context)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// The interval (first argument) is not type-checked; the dates are arguments 2 and 3 and
		/// the result is a double measured from date1 to date2, negative when date2 is earlier. An
		/// interval name matching no case yields 0.
		/// </summary>
		public object DateDiff(FunctionContext context, object interval, object date1, object date2)
		{
			// Is that really dates?
			DataType type = this.CheckDateProperty("DateDiff", date1, 2);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			type = this.CheckDateProperty("DateDiff", date2, 3);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);


			string intervalName = Convert.ToString(interval).ToLower();
			DateTime d1 = Convert.ToDateTime(date1);
			DateTime d2 = Convert.ToDateTime(date2);
			TimeSpan diff = d2.Subtract(d1);
			double result = 0;
			switch (intervalName)
			{
				case "yy":
				case "yyyy":
				case "year":
				case "y":
					// Counts calendar-year boundaries, not elapsed years: 31 Dec 2001 to 1 Jan
					// 2002 gives 1.
					result = d2.Year - d1.Year;
					break;
				case "mm":
				case "month":
				case "m":
					result = d2.Month - d1.Month + (d2.Year - d1.Year) * 12;
					break;
				case "dd":
				case "day":
				case "d":
					result = diff.Days;
					break;
				case "hh":
				case "hour":
				case "h":
					// Hour, minute and second give only that component of the TimeSpan: for a gap
					// of 1 day 2 hours, "h" gives 2 while "ht" gives 26.
					result = diff.Hours;
					break;
				case "mi":
				case "minute":
				case "n":
					result = diff.Minutes;
					break;
				case "ss":
				case "second":
				case "s":
					result = diff.Seconds;
					break;
				case "ww":
				case "wk":
				case "week":
				case "w":
					// Difference in calendar weeks. Count the number of week increments from 1 that were crossed between two dates
					// This interval counts the number of specific weekday, not days in each date, which results in 2/9/2002 being less than 1 week later than 2/3/2002.	
					DateTimeFormatInfo dateTimeFormatInfo = (DateTimeFormatInfo.CurrentInfo ?? DateTimeFormatInfo.InvariantInfo);
					// Takes the week-of-year difference under the current culture's calendar and
					// week rules, then for each year boundary crossed adds that year's last week
					// number minus one, subtracted instead when date1 is later, so the count runs
					// across years.
					int firstWeek = dateTimeFormatInfo.Calendar.GetWeekOfYear(d1, dateTimeFormatInfo.CalendarWeekRule, dateTimeFormatInfo.FirstDayOfWeek);
					result = dateTimeFormatInfo.Calendar.GetWeekOfYear(d2, dateTimeFormatInfo.CalendarWeekRule, dateTimeFormatInfo.FirstDayOfWeek) - firstWeek;
					bool firstCameLater = d1 > d2;
					for (int year = (firstCameLater ? d2.Year : d1.Year); year < (firstCameLater ? d1.Year : d2.Year); year++)
					{
						DateTime endOfYear = new DateTime(year + 1, 1, 1).AddDays(-1);
						var weekOfYear = dateTimeFormatInfo.Calendar.GetWeekOfYear(endOfYear, dateTimeFormatInfo.CalendarWeekRule, dateTimeFormatInfo.FirstDayOfWeek) - 1;
						result += (firstCameLater ? -weekOfYear : weekOfYear);
					}
					break;
				case "dt":
					result = diff.TotalDays;
					break;
				case "ht":
					result = diff.TotalHours;
					break;
				case "nt":
					result = diff.TotalMinutes;
					break;
				case "st":
					result = diff.TotalSeconds;
					break;
			}

			return result;
		}

		/// <summary>
		/// The number must be numeric. Years, months, weeks and quarters use Convert.ToInt32, which
		/// rounds to the nearest even integer (1.5 becomes 2, 2.5 becomes 2), while days, hours,
		/// minutes and seconds keep the fraction. An unknown interval returns the date unchanged.
		/// </summary>
		public object DateAdd(FunctionContext context, object date, object interval, object number)
		{
			DataType type = this.CheckDateProperty("DateAdd", date, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			type = this.CheckNumericProperty("DateAdd", number, 3);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				throw ExpressionException.ArgumentTypeInteger("DateAdd", 3);

			DateTime d = Convert.ToDateTime(date);
			string intervalName = Convert.ToString(interval).ToLower();
			int numberI = Convert.ToInt32(number);
			double numberOrg = Convert.ToDouble(number);
			switch (intervalName)
			{
				case "yy":
				case "yyyy":
				case "year":
				case "y":
					d = d.AddYears(numberI);
					break;
				case "mm":
				case "month":
				case "m":
					d = d.AddMonths(numberI);
					break;
				case "dd":
				case "day":
				case "d":
					d = d.AddDays(numberOrg);
					break;
				case "hh":
				case "hour":
				case "h":
					d = d.AddHours(numberOrg);
					break;
				case "mi":
				case "minute":
				case "n":
					d = d.AddMinutes(numberOrg);
					break;
				case "ss":
				case "second":
				case "s":
					d = d.AddSeconds(numberOrg);
					break;
				case "ww":
				case "wk":
				case "week":
				case "w":
					d = (DateTimeFormatInfo.CurrentInfo ?? DateTimeFormatInfo.InvariantInfo).Calendar.AddWeeks(d, numberI);
					break;
				case "qq":
				case "quarter":
				case "q":
					// A quarter is three months, so adding 1 quarter to 31 Jan lands on 30 Apr
					// after AddMonths clamps the day.
					d = d.AddMonths(numberI * 3);
					break;
			}
			return d;
		}

		public object Year(FunctionContext context, object value)
		{
			DataType type = this.CheckDateProperty("Year", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return Convert.ToDateTime(value).Year;
		}

		public object Month(FunctionContext context, object value)
		{
			DataType type = this.CheckDateProperty("Month", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return Convert.ToDateTime(value).Month;
		}

		public object Day(FunctionContext context, object value)
		{
			DataType type = this.CheckDateProperty("Day", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return Convert.ToDateTime(value).Day;
		}

		public object MonthName(FunctionContext context, object value)
		{
			DataType type = this.CheckDateProperty("MonthName", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			// Uses CultureInfo.CurrentCulture, not context.FormatProvider, so the name follows the
			// thread culture.
			return CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Convert.ToDateTime(value).Month);
		}

		public object DayOfWeek(FunctionContext context, object value)
		{
			DataType type = this.CheckDateProperty("DayOfWeek", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			// Returned as an int from 0 for Sunday to 6 for Saturday.
			return (int) Convert.ToDateTime(value).DayOfWeek;
		}

		public object DayOfYear(FunctionContext context, object value)
		{
			DataType type = this.CheckDateProperty("DayOfYear", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return Convert.ToDateTime(value).DayOfYear;
		}

		public object Hour(FunctionContext context, object value)
		{
			DataType type = this.CheckDateProperty("Hour", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return Convert.ToDateTime(value).Hour;
		}

		public object Minute(FunctionContext context, object value)
		{
			DataType type = this.CheckDateProperty("Minute", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return Convert.ToDateTime(value).Minute;
		}

		public object Second(FunctionContext context, object value)
		{
			DataType type = this.CheckDateProperty("Second", value, 1);

			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return Convert.ToDateTime(value).Second;
		}

		/// <summary>
		/// Only validates that the argument is a date or null and returns it unchanged.
		/// </summary>
		public object ToLocal(FunctionContext context, object value)
		{
			this.CheckDateProperty("ToLocal", value, 1);
			return value;
		}

		public object DayOrdinal(FunctionContext context, object value)
		{
			// The argument must be an integer type; null yields a typed null before DateHelper is
			// called.
			DataType type = this.CheckIntegerProperty("DayOrdinal", value, 1);
			if (ParserTypeHelper.IsNullOrEmpty(type))
				return ParserTypeHelper.GetNull(type);

			return DateHelper.GetOrdinalForDay(Convert.ToInt32(value));
		}

		#endregion

		#region Other

		public virtual object IsNull(FunctionContext context, object value, object defaultValue)
		{
			// Both a CLR null and DBNull.Value count as missing.
			return value == null || value == DBNull.Value ? defaultValue : value;
		}

		/// <summary>
		/// Both parts arrive already evaluated as arguments; this only selects one by the truth of
		/// expr.
		/// </summary>
		public virtual object IIf(FunctionContext context, object expr, object truePart, object falsePart)
		{
			return ParserTypeHelper.ToBoolean(expr) ? truePart : falsePart;
		}

		public virtual object NullIf(FunctionContext context, object value1, object value2)
		{
			// Uses object.Equals on the boxed values, so an int 1 and a long 1 are not equal and
			// value1 is returned.
			return object.Equals(value1, value2) ? null : value1;
		}

		/// <summary>
		/// Arguments are read as condition/result pairs and the first true condition wins: (false,
		/// "a", true, "b") gives "b". A trailing unpaired argument is ignored, and null is returned
		/// when nothing matches.
		/// </summary>
		public virtual object Switch(FunctionContext context, params object[] args)
		{
			for(int i = 0; i < args.Length - 1; i += 2)
			{
				if (ParserTypeHelper.ToBoolean(args[i]))
					return args[i + 1];
			}
			return null;
		}

		/// <summary>
		/// Stores the value under the given name and returns it, so an assignment can sit inside a
		/// larger expression.
		/// </summary>
		public object Assign(FunctionContext context, object name, object value)
		{
			var sName = Convert.ToString(name, context.FormatProvider);
			RegisterProperty(sName, value);
			return value;
		}

		public object Assign(FunctionContext context, object name, object value, object resetExpr)
		{
			var sName = Convert.ToString(name, context.FormatProvider);
			// When resetExpr is truthy the name is removed before being registered again.
			if (ParserTypeHelper.ToBoolean(resetExpr))
				UnregisterProperty(sName);
			RegisterProperty(sName, value);
			return value;
		}

		public virtual object LineNbr(FunctionContext context)
		{
			throw new NotImplementedException();
		}

		#endregion

		#region Supporters

		/// <summary>
		/// Null maps to DataType.Unknown; a type that is neither null-or-empty nor numeric throws,
		/// otherwise the type is returned so the caller can decide on a typed null.
		/// </summary>
		protected DataType CheckNumericProperty(string method, object value, int paramIndex)
		{
			DataType type = value == null ? DataType.Unknown : ParserTypeHelper.GetDataType(value.GetType());
			if (!ParserTypeHelper.IsNullOrEmpty(type) && !ParserTypeHelper.IsNumeric(type))
				throw ExpressionException.ArgumentTypeInteger(method, paramIndex);
			return type;
		}

		/// <summary>
		/// Same pattern as the numeric check, but only integer data types pass.
		/// </summary>
		protected DataType CheckIntegerProperty(string method, object value, int paramIndex)
		{
			DataType type = value == null ? DataType.Unknown : ParserTypeHelper.GetDataType(value.GetType());
			if (!ParserTypeHelper.IsNullOrEmpty(type) && !ParserTypeHelper.IsInteger(type))
				throw ExpressionException.ArgumentTypeInteger(method, paramIndex);
			return type;
		}

		/// <summary>
		/// Same pattern, accepting only DataType.DateTime apart from null-or-empty values.
		/// </summary>
		protected DataType CheckDateProperty(string method, object value, int paramIndex)
		{
			DataType type = value == null ? DataType.Unknown : ParserTypeHelper.GetDataType(value.GetType());
			if (!ParserTypeHelper.IsNullOrEmpty(type) && type != DataType.DateTime)
				throw ExpressionException.ArgumentTypeDate(method, paramIndex);
			return type;
		}

		#endregion
	}
}
