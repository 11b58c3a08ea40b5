/*
 * Defines the expression operators as a fixed set of shared Operator instances, each pairing a
 * display name, a priority number and a callback that evaluates it on two Operand objects. Most
 * binary callbacks first call GetResultType, which may rewrite null or blank operands and picks a
 * DataType, or ends early with a null result; they then switch on that type to compute a value, or
 * call BinaryCompare for relations. Unary callbacks read only rhs. Every callback receives an
 * OperatorContext, whose format provider is passed to the Convert calls and whose row is used by
 * In to evaluate its list. GetResultType can write back into lhs.Value and rhs.Value, so callbacks
 * read operand values only after it returns.
 */
using System;


namespace JALMEFEN.Common.Parser
{
	public class Operator
	{
		/// <summary>
		/// Lookup table for IsBinary, filled at the end of the static constructor; Between, Like,
		/// the bitwise operators, Proc and the literal operators are not in it.
		/// </summary>
		private static readonly Operator[] binaryOps;
		/// <summary>
		/// Lookup table for IsUnary; only UnaryPlus, Negative and Not are listed, so Plus and
		/// Minus, which share the names "+" and "-" with them, are told apart by reference and not
		/// by name.
		/// </summary>
		private static readonly Operator[] unaryOps;

		public static Operator And;

		public static Operator Between;

		public static Operator BitwiseAnd;

		public static Operator BitwiseNot;

		public static Operator BitwiseOr;

		public static Operator BitwiseXor;

		public static Operator Divide;

		public static Operator EqualTo;

		public static Operator False;

		public static Operator GreaterOrEqual;

		public static Operator GreaterThen;

		public static Operator In;

		public static Operator Is;

		public static Operator IsNot;

		public static Operator LessOrEqual;

		public static Operator LessThen;

		public static Operator Like;

		public static Operator Minus;

		public static Operator Modulo;

		public static Operator Multiply;

		public static Operator Negative;

		public static Operator Noop;

		public static Operator Not;

		public static Operator NotEqual;

		public static Operator Null;

		public static Operator Or;

		public static Operator Plus;

		public static Operator Proc;

		public static Operator True;

		public static Operator UnaryPlus;

		static Operator()
		{
			// Noop has an empty name, so ToString falls back to the type name for it; its callback
			// passes rhs.Value through unchanged.
			Noop = new Operator("", 0, new CallbackFunc(RValueFunc));
			Negative = new Operator("-", 20, new CallbackFunc(NegativeFunc));
			UnaryPlus = new Operator("+", 20, new CallbackFunc(PositiveFunc));
			
			In = new Operator("In", 11, new CallbackFunc(InFunc));
			Between = new Operator("Between", 11, new CallbackFunc(NotImpl));
			
			EqualTo = new Operator("=", 13, new CallbackFunc(EqualToFunc));
			NotEqual = new Operator("<>", 13, new CallbackFunc(NotEqualFunc));
			
			GreaterThen = new Operator(">", 13, new CallbackFunc(GreaterThenFunc));
			LessThen = new Operator("<", 13, new CallbackFunc(LessThenFunc));
			
			GreaterOrEqual = new Operator(">=", 13, new CallbackFunc(GreaterOrEqualFunc));
			LessOrEqual = new Operator("<=", 13, new CallbackFunc(LessOrEqualFunc));
			
			And = new Operator("And", 8, new CallbackFunc(AndFunc));
			Or = new Operator("Or", 7, new CallbackFunc(OrFunc));

			Not = new Operator("Not", 9, new CallbackFunc(NotFunc));

			Is = new Operator("Is", 10, new CallbackFunc(IsFunc));
			IsNot = new Operator("Is Not", 10, new CallbackFunc(IsNotFunc));

			Like = new Operator("Like", 11, new CallbackFunc(NotImpl));
			
			Plus = new Operator("+", 16, new CallbackFunc(AddFunc));
			Minus = new Operator("-", 16, new CallbackFunc(SubtractFunc));
			
			Multiply = new Operator("*", 19, new CallbackFunc(MultiplyFunc));
			Divide = new Operator("/", 19, new CallbackFunc(DivideFunc));
			Modulo = new Operator("Mod", 17, new CallbackFunc(ModuloFunc));
			
			BitwiseAnd = new Operator("&", 8, new CallbackFunc(NotImpl));
			BitwiseOr = new Operator("|", 7, new CallbackFunc(NotImpl));
			BitwiseNot = new Operator("^", 6, new CallbackFunc(NotImpl));
			BitwiseXor = new Operator("~", 9, new CallbackFunc(NotImpl));

			Proc = new Operator("Proc", 2, new CallbackFunc(NotImpl));
			// The literal operators ignore both operands and return a fixed value.
			Null = new Operator("Null", 24, new CallbackFunc(delegate {return null;}));
			True = new Operator("True", 24, new CallbackFunc(delegate {return true;}));
			False = new Operator("False", 24, new CallbackFunc(delegate {return false;}));

			// Built after every field it references has been assigned above; built earlier, the
			// arrays would hold nulls and IsUnary and IsBinary would not match.
			unaryOps = new Operator[]{UnaryPlus, Negative, Not};

			binaryOps = new Operator[] {In, EqualTo, GreaterThen, LessThen, GreaterOrEqual, LessOrEqual, NotEqual,
										Is, IsNot,
										Plus, Minus, Multiply, Divide, Modulo,
										And, Or};

		}
    
		/// <summary>
		/// Membership is by reference identity via Array.IndexOf, so only the shared instances
		/// created above are recognised.
		/// </summary>
		public static bool IsUnary(Operator op)
		{
			return Array.IndexOf(unaryOps, op) >= 0;
		}

		public static bool IsBinary(Operator op)
		{
			return Array.IndexOf(binaryOps, op) >= 0;
		}
		public static bool IsArithmetical(Operator op)
		{
			return op == Operator.Plus || op == Operator.Minus || op == Operator.Multiply || op == Operator.Divide || op == Operator.Modulo;
		}


		/// <summary>
		/// Counts And, Or, Not and Is as logical.
		/// </summary>
		public static bool IsLogical(Operator op)
		{
			return Operator.And == op || Operator.Or == op || Operator.Not == op || Operator.Is == op;
		}


		/// <summary>
		/// Decides in GetResultType whether null and whitespace operands get relational handling;
		/// In, Is and IsNot are not in this set.
		/// </summary>
		public static bool IsRelational(Operator op)
		{
			return Operator.EqualTo == op || Operator.GreaterThen == op || Operator.LessThen == op || Operator.GreaterOrEqual == op || Operator.LessOrEqual == op || Operator.NotEqual == op ;
		}

		public readonly string Name;
		/// <summary>
		/// Larger for Multiply and Divide (19) than for Plus and Minus (16), and smallest for Or
		/// (7) and Proc (2).
		/// </summary>
		public readonly int Priority;

		/// <summary>
		/// Unary operators such as Not, Negative and UnaryPlus receive their single operand in rhs;
		/// lhs is not read by them.
		/// </summary>
		public delegate object CallbackFunc(Operand lhs, Operand rhs, OperatorContext context);
		public readonly CallbackFunc Func;

		public override string ToString()
		{
			if (!string.IsNullOrEmpty(Name))
			{
				return Name;
			}
			return base.ToString();
		}

		private Operator(string name, int priority, CallbackFunc func)
		{
			Priority = priority;
			Name = name;
			Func = func;
		}

		
		/// <summary>
		/// Returns a sign-style result (negative, zero or positive) after converting both values to
		/// the type chosen by GetResultType. Any exception raised by a conversion or cast is
		/// swallowed and replaced by a type-mismatch error that names the runtime types of both
		/// values, with null reported as DBNull. Boolean results are only compared for EqualTo and
		/// NotEqual; any other operator, and any DataType not listed in the switch, also ends in
		/// that error.
		/// </summary>
		public static int BinaryCompare(object value1, object value2, DataType resultType, Operator op, IFormatProvider format)
		{
			Type leftType;
			Type rightType;
			try
			{
				switch (resultType)
				{
					case DataType.Boolean:
						// Null handling: null versus null gives 0 (equal), null versus non-null
						// gives 1. Otherwise both sides become 0 or 1, so true = false gives 1 - 0
						// = 1, not equal.
						if ((op == EqualTo) || (op == NotEqual))
						{
							if (ParserTypeHelper.IsObjectNull(value1))
							{
								return (!ParserTypeHelper.IsObjectNull(value2)) ? 1 : 0;
							}
							if (ParserTypeHelper.IsObjectNull(value2))
							{
								return (!ParserTypeHelper.IsObjectNull(value1)) ? 1 : 0;
							}
							return ((Convert.ToInt32(ParserTypeHelper.ToBoolean(value1), format) - Convert.ToInt32(ParserTypeHelper.ToBoolean(value2), format)));
						}
						break;
					// Characters are compared by their numeric code.
					case DataType.Char:
						return Convert.ToInt32(value1, format).CompareTo(Convert.ToInt32(value2, format));

					case DataType.SByte:
					case DataType.Byte:
					case DataType.Int16:
					case DataType.UInt16:
					case DataType.Int32:
						return Convert.ToInt32(value1, format).CompareTo(Convert.ToInt32(value2, format));

					case DataType.UInt32:
					case DataType.Int64:
					case DataType.UInt64:
					case DataType.Decimal:
						// UInt32, Int64 and UInt64 go through decimal so that values above the
						// Int32 range, and UInt64 values above Int64.MaxValue, compare without
						// overflow.
						return decimal.Compare(Convert.ToDecimal(value1, format), Convert.ToDecimal(value2, format));

					case DataType.Single:
						return (Convert.ToSingle(value1, format).CompareTo(Convert.ToSingle(value2, format)));

					case DataType.Double:
						return (Convert.ToDouble(value1, format).CompareTo(Convert.ToDouble(value2, format)));

					case DataType.DateTime:
						return DateTime.Compare(Convert.ToDateTime(value1, format), Convert.ToDateTime(value2, format));

					case DataType.String:
						// Both strings are trimmed first, so "abc " equals "abc"; the comparison
						// uses string.Compare with no culture argument.
						return string.Compare(Convert.ToString(value1, format).Trim(), Convert.ToString(value2, format).Trim());

					case DataType.Guid:
						// A direct cast, so a value that is not a boxed Guid throws, which the
						// catch turns into the type-mismatch error.
						Guid guid = (Guid)value1;
						return guid.CompareTo((Guid)value2);
				}
			}
			catch (Exception)
			{
			}
			leftType = (value1 != null) ? value1.GetType() : typeof(DBNull);
			rightType = (value2 != null) ? value2.GetType() : typeof(DBNull);
			throw ExpressionException.TypeMismatchInBinop(op, leftType, rightType);
		}

		/// <summary>
		/// Returns true with resultType set when the caller should go on and compute; returns false
		/// when the result is already known to be null, with retValue holding the null or DBNull
		/// value the caller returns as is. Throws when the two types cannot be combined for op. The
		/// operands may be changed in place: whitespace strings become DBNull and nulls become 0.
		/// </summary>
		internal static bool GetResultType(Operator op, Operand lhs, Operand rhs, out DataType resultType, out object retValue)
		{
			retValue = null;
			resultType = DataType.Empty;
			object leftValue = lhs.Value;
			object rightValue = rhs.Value;
			// A null value is typed as String here; DBNull is typed by ParserTypeHelper.
			DataType leftType = leftValue != null ? ParserTypeHelper.GetDataType(leftValue.GetType()) : DataType.String;
			DataType rightType = rightValue != null ? ParserTypeHelper.GetDataType(rightValue.GetType()) : DataType.String;

			// A relative-date node plus or minus a number is not computed here; the text is built
			// from the node name, operator name and right value, for example name X with Plus and
			// 3 gives "X+3", and AddFunc or SubtractFunc evaluate it. For other operators this
			// branch falls through to the normal rules.
			if (lhs.Node is IRelativeDateNode lhsRelativeNode && lhsRelativeNode.IsRelativeDate && ParserTypeHelper.IsNumeric(rightType))
			{
				if (op == Plus || op == Minus)
				{
					resultType = DataType.RelativeDateTime;
					retValue = lhsRelativeNode.Name + op.Name + rhs.Value;
					return true;
				}
			}

			if (IsRelational(op))
			{
				// A blank string compared with a number is treated as null, and the operand itself
				// is rewritten so that later reads of lhs.Value or rhs.Value see DBNull.
				if (IsWhitespaceString(leftValue) && ParserTypeHelper.IsNumeric(rightType))
				{
					leftValue = lhs.Value = DBNull.Value;
				}
				else if (IsWhitespaceString(rightValue) && ParserTypeHelper.IsNumeric(leftType))
				{
					rightValue = rhs.Value = DBNull.Value;
				}

				// A null side still yields true with Boolean type, so the relational callback
				// runs: EqualTo and NotEqual compare nulls in BinaryCompare, while the ordering
				// operators return false through CheckRelation.
				if (ParserTypeHelper.IsObjectNull(leftValue) || ParserTypeHelper.IsObjectNull(rightValue))
				{
					resultType = DataType.Boolean;
					return true;
				}
			}
			else
			{
				// For non-relational operators a null side ends evaluation with a null result,
				// except for arithmetic against a number, where the null becomes 0: null + 5 is
				// computed as 0 + 5 with Int32 as the left type.
				if (ParserTypeHelper.IsObjectNull(leftValue))
				{
					if (IsArithmetical(op) && ParserTypeHelper.IsNumeric(rightType))
					{
						// Making a number from nothing
						lhs.Value = 0;
						leftType = DataType.Int32;
					}
					else
					{
						retValue = leftValue;
						return false; /* NULL*/
					}
				}

				// Same rule for the right side; rightValue was read before any rewrite of lhs, so
				// both sides are checked independently.
				if (ParserTypeHelper.IsObjectNull(rightValue))
				{
					if (IsArithmetical(op) && ParserTypeHelper.IsNumeric(leftType))
					{
						// Making a number from nothing
						rhs.Value = 0;
						rightType = DataType.Int32;
					}
					else
					{
						retValue = rightValue;
						return false; /* NULL*/
					}
				}
			}

			// The final type depends on both types, whether each operand is a constant, and the
			// operator; Empty means no valid combination.
			resultType = ParserTypeHelper.ResultType(leftType, rightType, lhs.IsConstant, rhs.IsConstant, op);
			if (resultType == DataType.Empty)
			{
				throw ExpressionException.TypeMismatchInBinop(op, ParserTypeHelper.GetType(leftType), ParserTypeHelper.GetType(rightType));
			}

			return true;
		}

		private static bool IsWhitespaceString(object value)
		{
			return value is string s && string.IsNullOrWhiteSpace(s);
		}

		/// <summary>
		/// String and Char results concatenate the two values as text; the numeric cases add after
		/// converting both sides to the result type; DateTime accepts a DateTime and a TimeSpan in
		/// either order.
		/// </summary>
		private static object AddFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object retValue;
			DataType type;
			if (!GetResultType(Operator.Plus, lhs, rhs, out type, out retValue)) 
				return retValue; /* NULL*/

			IFormatProvider format = context.FormatProvider;
			switch (type)
			{
				case DataType.Char:
				case DataType.String:
					// Both operands are marked as not suppressing format when their values are
					// joined as text.
					lhs.SuppressFormat = rhs.SuppressFormat = false;
					return (Convert.ToString(lhs.Value, format) + Convert.ToString(rhs.Value, format));

				case DataType.SByte:
					return (Convert.ToSByte(lhs.Value, format) + Convert.ToSByte(rhs.Value, format));

				case DataType.Int16:
					return (Convert.ToInt16(lhs.Value, format) + Convert.ToInt16(rhs.Value, format));

				case DataType.UInt16:
					return (Convert.ToUInt16(lhs.Value, format) + Convert.ToUInt16(rhs.Value, format));

				case DataType.Int32:
					return (Convert.ToInt32(lhs.Value, format) + Convert.ToInt32(rhs.Value, format));

				case DataType.UInt32:
					return (Convert.ToUInt32(lhs.Value, format) + Convert.ToUInt32(rhs.Value, format));

				case DataType.Int64:
					return (Convert.ToInt64(lhs.Value, format) + Convert.ToInt64(rhs.Value, format));

				case DataType.UInt64:
					return (Convert.ToUInt64(lhs.Value, format) + Convert.ToUInt64(rhs.Value, format));

				case DataType.Single:
					return (Convert.ToSingle(lhs.Value, format) + Convert.ToSingle(rhs.Value, format));

				case DataType.Double:
					return (Convert.ToDouble(lhs.Value, format) + Convert.ToDouble(rhs.Value, format));

				case DataType.Decimal:
					return (Convert.ToDecimal(lhs.Value, format) + Convert.ToDecimal(rhs.Value, format));

				// Any other pair of types under DateTime breaks out and reaches the type-mismatch
				// error.
				case DataType.DateTime:
					if (lhs.Value is DateTime && rhs.Value is TimeSpan)
						return (DateTime)lhs.Value + (TimeSpan)rhs.Value;
					if (lhs.Value is TimeSpan && rhs.Value is DateTime)
						return (DateTime)rhs.Value + (TimeSpan)lhs.Value;
					break;

				case DataType.TimeSpan:
					return (TimeSpan)lhs.Value + (TimeSpan)rhs.Value;

				// retValue holds the text built in GetResultType. It is evaluated, then parsed with
				// the invariant culture.
				case DataType.RelativeDateTime:
					// will return a DateTime instead of a RelativeDate
					return DateTime.Parse(JALMEFEN.Data.RelativeDatesManager.EvaluateAsString(retValue as string), System.Globalization.CultureInfo.InvariantCulture);
			}

			throw ExpressionException.TypeMismatch(Plus.ToString());
		}

		/// <summary>
		/// Mirrors AddFunc without the string case.
		/// </summary>
		private static object SubtractFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object retValue;
			DataType type;
			if (!GetResultType(Operator.Minus, lhs, rhs, out type, out retValue))
				return retValue; /* NULL*/

			IFormatProvider format = context.FormatProvider;
			switch (type)
			{
				case DataType.SByte:
					// The difference is computed as int and converted back, so a result outside
					// the type's range throws OverflowException; for example sbyte 100 minus -100
					// gives 200, which does not fit.
					return (Convert.ToSByte(Convert.ToSByte(lhs.Value, format) - Convert.ToSByte(rhs.Value, format), format));

				case DataType.Byte:
					return (Convert.ToByte(Convert.ToByte(lhs.Value, format) - Convert.ToByte(rhs.Value, format), format));

				case DataType.Int16:
					return (Convert.ToInt16(Convert.ToInt16(lhs.Value, format) - Convert.ToInt16(rhs.Value, format), format));

				case DataType.UInt16:
					return (Convert.ToUInt16(Convert.ToUInt16(lhs.Value, format) - Convert.ToUInt16(rhs.Value, format), format));

				case DataType.Int32:
					return (Convert.ToInt32(lhs.Value, format) - Convert.ToInt32(rhs.Value, format));

				case DataType.UInt32:
					return (Convert.ToUInt32(lhs.Value, format) - Convert.ToUInt32(rhs.Value, format));

				case DataType.Int64:
					return (Convert.ToInt64(lhs.Value, format) - Convert.ToInt64(rhs.Value, format));

				case DataType.UInt64:
					return (Convert.ToUInt64(lhs.Value, format) - Convert.ToUInt64(rhs.Value, format));

				case DataType.Single:
					return (Convert.ToSingle(lhs.Value, format) - Convert.ToSingle(rhs.Value, format));

				case DataType.Double:
					return (Convert.ToDouble(lhs.Value, format) - Convert.ToDouble(rhs.Value, format));

				case DataType.Decimal:
					return (Convert.ToDecimal(lhs.Value, format) - Convert.ToDecimal(rhs.Value, format));

				case DataType.DateTime:
					// Only DateTime minus TimeSpan is handled; other operand types make the casts
					// throw.
					return (DateTime)lhs.Value - (TimeSpan)rhs.Value;

				case DataType.TimeSpan:
					// A TimeSpan result comes either from two DateTimes or from two TimeSpans.
					if (lhs.Value is DateTime)
						return (DateTime)lhs.Value - (DateTime)rhs.Value;
					return (TimeSpan)lhs.Value - (TimeSpan)rhs.Value;
				case DataType.RelativeDateTime:
					return DateTime.Parse(JALMEFEN.Data.RelativeDatesManager.EvaluateAsString(retValue as string), System.Globalization.CultureInfo.InvariantCulture);
			}

			throw ExpressionException.TypeMismatch(Minus.ToString());
		}

		/// <summary>
		/// Narrow integer products are converted back to their type and throw OverflowException
		/// when out of range, as in SubtractFunc.
		/// </summary>
		private static object MultiplyFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object retValue;
			DataType type;
			if (!GetResultType(Operator.Multiply, lhs, rhs, out type, out retValue))
				return retValue; /* NULL*/

			IFormatProvider format = context.FormatProvider;
			switch (type)
			{
				case DataType.SByte:
					return (Convert.ToSByte(Convert.ToSByte(lhs.Value, format) * Convert.ToSByte(rhs.Value, format), format));

				case DataType.Byte:
					return (Convert.ToByte(Convert.ToByte(lhs.Value, format) * Convert.ToByte(rhs.Value, format), format));

				case DataType.Int16:
					return (Convert.ToInt16(Convert.ToInt16(lhs.Value, format) * Convert.ToInt16(rhs.Value, format), format));

				case DataType.UInt16:
					return (Convert.ToUInt16(Convert.ToUInt16(lhs.Value, format) * Convert.ToUInt16(rhs.Value, format), format));

				case DataType.Int32:
					return (Convert.ToInt32(lhs.Value, format) * Convert.ToInt32(rhs.Value, format));

				case DataType.UInt32:
					return (Convert.ToUInt32(lhs.Value, format) * Convert.ToUInt32(rhs.Value, format));

				case DataType.Int64:
					return (Convert.ToInt64(lhs.Value, format) * Convert.ToInt64(rhs.Value, format));

				case DataType.UInt64:
					return (Convert.ToUInt64(lhs.Value, format) * Convert.ToUInt64(rhs.Value, format));

				case DataType.Single:
					return (Convert.ToSingle(lhs.Value, format) * Convert.ToSingle(rhs.Value, format));

				case DataType.Double:
					return (Convert.ToDouble(lhs.Value, format) * Convert.ToDouble(rhs.Value, format));

				case DataType.Decimal:
					return (Convert.ToDecimal(lhs.Value, format) * Convert.ToDecimal(rhs.Value, format));
			}

			throw ExpressionException.TypeMismatch(Multiply.ToString());
		}

		/// <summary>
		/// For non-floating result types a zero divisor returns double.NaN instead of throwing, so
		/// 5 / 0 on Int32 yields NaN; Single and Double division follows IEEE rules and can give
		/// Infinity or NaN.
		/// </summary>
		private static object DivideFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object retValue;
			DataType type;
			if (!GetResultType(Operator.Divide, lhs, rhs, out type, out retValue))
				return retValue; /* NULL*/

			IFormatProvider format = context.FormatProvider;
			// Dividing by zero
			if ((type != DataType.Single) && (type != DataType.Double) && (Convert.ToDouble(rhs.Value, format) == 0))
				return double.NaN;

			// Integer division truncates toward zero: 7 / 2 gives 3.
			switch (type)
			{
				case DataType.SByte:
					return (Convert.ToSByte(Convert.ToSByte(lhs.Value, format) / Convert.ToSByte(rhs.Value, format), format));

				case DataType.Byte:
					return (Convert.ToByte(Convert.ToByte(lhs.Value, format) / Convert.ToByte(rhs.Value, format), format));

				case DataType.Int16:
					return (Convert.ToInt16(Convert.ToInt16(lhs.Value, format) / Convert.ToInt16(rhs.Value, format), format));

				case DataType.UInt16:
					return (Convert.ToUInt16(Convert.ToUInt16(lhs.Value, format) / Convert.ToUInt16(rhs.Value, format), format));

				case DataType.Int32:
					return (Convert.ToInt32(lhs.Value, format) / Convert.ToInt32(rhs.Value, format));

				case DataType.UInt32:
					return (Convert.ToUInt32(lhs.Value, format) / Convert.ToUInt32(rhs.Value, format));

				case DataType.Int64:
					return (Convert.ToInt64(lhs.Value, format) / Convert.ToInt64(rhs.Value, format));

				case DataType.UInt64:
					return (Convert.ToUInt64(lhs.Value, format) / Convert.ToUInt64(rhs.Value, format));

				case DataType.Single:
					return (Convert.ToSingle(lhs.Value, format) / Convert.ToSingle(rhs.Value, format));

				case DataType.Double:
					return (Convert.ToDouble(lhs.Value, format) / Convert.ToDouble(rhs.Value, format));

				case DataType.Decimal:
					return (Convert.ToDecimal(lhs.Value, format) / Convert.ToDecimal(rhs.Value, format));
			}

			throw ExpressionException.TypeMismatch(Divide.ToString());
		}

		/// <summary>
		/// Accepts integer result types only; any other type throws a type mismatch.
		/// </summary>
		private static object ModuloFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object retValue;
			DataType type;
			if (!GetResultType(Operator.Modulo, lhs, rhs, out type, out retValue))
				return retValue; /* NULL*/

			if (!ParserTypeHelper.IsInteger(type))
				throw ExpressionException.TypeMismatch(Modulo.ToString());
			IFormatProvider format = context.FormatProvider;
			// UInt64 is kept separate because values above Int64.MaxValue cannot be converted to
			// Int64.
			if (type == DataType.UInt64)
				return (Convert.ToUInt64(lhs.Value, format) % Convert.ToUInt64(rhs.Value, format));

			// The remainder is taken in Int64 and converted back to the result type, so Int32 7 %
			// 3 gives long 1 and then int 1; the sign follows the dividend, so -7 % 3 gives -1.
			retValue = (Convert.ToInt64(lhs.Value, format) % Convert.ToInt64(rhs.Value, format));
			return Convert.ChangeType(retValue, ParserTypeHelper.GetType(type), format);
		}

		/// <summary>
		/// Throws a type mismatch unless the operand holds a boxed bool.
		/// </summary>
		private static void CheckBoolean(Operand operand, Operator oper)
		{
			if (!(operand.Value is bool))
				throw ExpressionException.TypeMismatch(oper.ToString());
		}

		/// <summary>
		/// DBNull on the left gives DBNull whatever the right side is. Otherwise the left must be
		/// bool; DBNull on the right also gives DBNull, even when the left is false. A false left
		/// returns false without checking the right's type.
		/// </summary>
		private static object AndFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			if (lhs.Value == DBNull.Value)
			{
				return DBNull.Value;
			}

			CheckBoolean(lhs, Operator.And);
			if (rhs.Value == DBNull.Value)
			{
				return DBNull.Value;
			}

			if ((bool)lhs.Value)
			{
				CheckBoolean(rhs, Operator.And);
				return (bool)rhs.Value;
			}

			return false;
		}
		
		/// <summary>
		/// DBNull acts as unknown: DBNull Or true gives true, true Or DBNull returns the left
		/// value, and DBNull on both sides gives DBNull. Each non-DBNull side must be bool.
		/// </summary>
		private static object OrFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			if (lhs.Value == DBNull.Value)
			{
				if (rhs.Value == DBNull.Value)
				{
					return DBNull.Value;
				}
				CheckBoolean(rhs, Operator.Or);
				return (bool)rhs.Value;
			}

			CheckBoolean(lhs, Operator.Or);
			if (rhs.Value == DBNull.Value)
			{
				return lhs.Value;
			}
			CheckBoolean(rhs, Operator.Or);
			return ((bool)lhs.Value || (bool)rhs.Value);
		}

		/// <summary>
		/// The single operand arrives in rhs. An unknown value gives DBNull, a SqlBoolean is
		/// flipped and stays a SqlBoolean, and any other value goes through
		/// ParserTypeHelper.ToBoolean before being negated.
		/// </summary>
		private static object NotFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object value = rhs.Value;
			if (ParserTypeHelper.IsUnknown(value))
			{
				return DBNull.Value;
			}
			else if (value is System.Data.SqlTypes.SqlBoolean x)
			{
				// A null SqlBoolean is refused with an unsupported-operator error.
				if (x.IsNull)
					throw ExpressionException.UnsupportedOperator(Operator.Not);
				return x.IsFalse ? System.Data.SqlTypes.SqlBoolean.True : System.Data.SqlTypes.SqlBoolean.False;
			}
			else
			{
				return ParserTypeHelper.ToBoolean(value) ? false : true;
			}
		}

		/// <summary>
		/// Tests only lhs against DBNull.Value; rhs is not read, and a plain null on the left gives
		/// false.
		/// </summary>
		private static object IsFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			return (lhs.Value == DBNull.Value);
		}

		private static object IsNotFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			return lhs.Value != DBNull.Value;
		}

		/// <summary>
		/// True only when neither side is null; the ordering operators use it to return false for
		/// nulls, which GetResultType lets through for relations.
		/// </summary>
		private static bool CheckRelation(Operand lhs, Operand rhs)
		{
			return (ParserTypeHelper.IsObjectNull(lhs.Value) || ParserTypeHelper.IsObjectNull(rhs.Value)) ? false : true;
		}

		/// <summary>
		/// Nulls reach BinaryCompare here, so null = null is true and null = 5 is false.
		/// </summary>
		private static object EqualToFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object retValue;
			DataType type;
			if (!GetResultType(Operator.EqualTo, lhs, rhs, out type, out retValue)) 
				return retValue; /* NULL*/
			// GetResultType may have replaced a whitespace string with DBNull, so the operand
			// values are read after it returns.
			return BinaryCompare(lhs.Value, rhs.Value, type, Operator.EqualTo, context.FormatProvider) == 0;
		}

		/// <summary>
		/// Negates EqualTo's comparison, so null &lt;&gt; null is false and null &lt;&gt; 5 is
		/// true.
		/// </summary>
		private static object NotEqualFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object retValue;
			DataType type;
			if (!GetResultType(Operator.NotEqual, lhs, rhs, out type, out retValue))
				return retValue; /* NULL*/
			return BinaryCompare(lhs.Value, rhs.Value, type, Operator.NotEqual, context.FormatProvider) != 0;
		}

		/// <summary>
		/// Each ordering operator follows the same three steps: result type, null check, then
		/// BinaryCompare against zero.
		/// </summary>
		private static object GreaterThenFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object retValue;
			DataType type;
			if (!GetResultType(Operator.GreaterThen, lhs, rhs, out type, out retValue))
				return retValue; /* NULL*/
			if (CheckRelation(lhs, rhs))
				return BinaryCompare(lhs.Value, rhs.Value, type, Operator.GreaterThen, context.FormatProvider) > 0;
			return false;
		}

		private static object GreaterOrEqualFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object retValue;
			DataType type;
			if (!GetResultType(Operator.GreaterOrEqual, lhs, rhs, out type, out retValue))
				return retValue; /* NULL*/
			if (CheckRelation(lhs, rhs))
				return BinaryCompare(lhs.Value, rhs.Value, type, Operator.GreaterOrEqual, context.FormatProvider) >= 0;
			return false;
		}
			
		private static object LessThenFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object retValue;
			DataType type;
			if (!GetResultType(Operator.LessThen, lhs, rhs, out type, out retValue))
				return retValue; /* NULL*/
			if (CheckRelation(lhs, rhs))
				return BinaryCompare(lhs.Value, rhs.Value, type, Operator.LessThen, context.FormatProvider) < 0;
			return false;
		}

		private static object LessOrEqualFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object retValue;
			DataType type;
			if (!GetResultType(Operator.LessOrEqual, lhs, rhs, out type, out retValue))
				return retValue; /* NULL*/
			if (CheckRelation(lhs, rhs))
				return BinaryCompare(lhs.Value, rhs.Value, type, Operator.LessOrEqual, context.FormatProvider) <= 0;
			return false;
		}

		/// <summary>
		/// Numeric values are negated in their own type, except that negating a byte yields an int
		/// (byte 5 gives -5). SByte, UInt16, UInt32 and UInt64 pass the numeric check but match no
		/// case and fall through to DBNull. Unknown values give DBNull; non-numeric values throw.
		/// </summary>
		private static object NegativeFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			object value = rhs.Value;
			if (!ParserTypeHelper.IsUnknown(value))
			{
				DataType type = ParserTypeHelper.GetDataType(value.GetType());
				if (!ParserTypeHelper.IsNumeric(type))
				{
					throw ExpressionException.TypeMismatch(Negative.ToString());
				}

				switch (type)
				{
					case DataType.Byte:
						return -((byte)value);

					case DataType.Int16:
						return -((short)value);

					case DataType.Int32:
						return -((int)value);

					case DataType.Int64:
						return -((long)value);

					case DataType.Single:
						return -((float)value);

					case DataType.Double:
						return -((double)value);

					case DataType.Decimal:
						return -((decimal)value);
				}
			}
			return DBNull.Value;
		}

		/// <summary>
		/// Returns the operand unchanged once it is known and numeric.
		/// </summary>
		private static object PositiveFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			if (ParserTypeHelper.IsUnknown(rhs.Value)) 
				return DBNull.Value;
			if (!ParserTypeHelper.IsNumeric(ParserTypeHelper.GetDataType(rhs.Value.GetType())))
				throw ExpressionException.TypeMismatch(UnaryPlus.ToString());
			return rhs.Value;
		}

		/// <summary>
		/// The right side must be a function node holding the list; its arguments are evaluated one
		/// by one against context.Row and compared with the left value using the left value's type.
		/// The first match returns true; DBNull items are skipped, and a null or DBNull left side
		/// returns false without evaluating the list.
		/// </summary>
		private static object InFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			if (!(rhs.Node is FunctionNode))
				throw ExpressionException.InWithoutParentheses();
			if ((lhs.Value == DBNull.Value) || (lhs.Value == null))
				return false;

			DataType type = ParserTypeHelper.GetDataType(lhs.Value.GetType());
			FunctionNode functionNode = (FunctionNode)rhs.Node;
			for (int i = 0; i < functionNode.Arguments.Count; i++)
			{
				object itemValue = functionNode.Arguments[i].Eval(context.Row);
				if (itemValue != DBNull.Value)
				{
					// A list item that cannot be converted to the left value's type makes
					// BinaryCompare throw a type mismatch instead of counting as no match.
					if (BinaryCompare(lhs.Value, itemValue, type, Operator.EqualTo, context.FormatProvider) == 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Used by Between, Like, the bitwise operators and Proc, so evaluating any of them throws.
		/// </summary>
		private static object NotImpl(Operand lhs, Operand rhs, OperatorContext context)
		{
			throw new NotImplementedException("The requested op is not implemented.");
		}

		private static object NullFunc(Operand lhs, Operand rhs, OperatorContext context)
		{
			return null;
        }

        /// <summary>
        /// Backs Noop: passes the right operand's value through.
        /// </summary>
        private static object RValueFunc(Operand lhs, Operand rhs, OperatorContext context)
        {
            return rhs.Value;
        }
    }
}
