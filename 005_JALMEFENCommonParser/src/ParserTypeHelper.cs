/*
 * Converts between CLR types, DataType codes and TypePrecedence ranks for the expression parser,
 * and works out the result type of binary operators. A static table maps each DataType value, used
 * as an array index, to a CLR type, so GetDataType and GetType convert in both directions by
 * index. ResultType ranks both operands with GetPrecedence and takes the higher rank. It turns
 * that rank back with GetPrecedenceType, then uses the IsNumeric, IsInteger and IsMixed predicates
 * to adjust or reject the pair. ToBoolean and the null helpers treat null and DBNull.Value alike
 * as unknown.
 */
using System;

namespace JALMEFEN.Common.Parser
{
    public static class ParserTypeHelper
    {
        /// <summary>
        /// Indexed by DataType value, with slot 0 left null; filled once by the static constructor
        /// and only read afterwards.
        /// </summary>
        private static readonly Type[] types;

        static ParserTypeHelper()
        {
            // logically, this would be a hashtable but the 
            // TypeCode for everything is already 0 through 16
            // we just need to take care of the special cases
            types = new Type[24];
            // Slots 17 to 23 hold types whose Type.GetTypeCode is Object, such as TimeSpan, Guid,
            // byte[] and Uri, which the TypeCode fallback in GetDataType would turn into Empty;
            // their slot index is the DataType returned for them.
            types[1] = typeof(object);
            types[2] = typeof(DBNull);
            types[3] = typeof(bool);
            types[4] = typeof(char);
            types[5] = typeof(sbyte);
            types[6] = typeof(byte);
            types[7] = typeof(short);
            types[8] = typeof(ushort);
            types[9] = typeof(int);
            types[10] = typeof(uint);
            types[11] = typeof(long);
            types[12] = typeof(ulong);
            types[13] = typeof(float);
            types[14] = typeof(double);
            types[15] = typeof(decimal);
            types[16] = typeof(DateTime);
            types[17] = typeof(TimeSpan);
            types[18] = typeof(string);
            types[19] = typeof(Guid);
            types[20] = typeof(byte[]);
            types[21] = typeof(char[]);
            types[22] = typeof(Type);
            types[23] = typeof(Uri);
        }

        /// <summary>
        /// Any DataType without a case here, such as Guid, DBNull or Empty, gets Error, and
        /// ResultType rejects any pair in which either side ranks zero.
        /// </summary>
        public static TypePrecedence GetPrecedence(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.Boolean: return TypePrecedence.Boolean;
                case DataType.Char: return TypePrecedence.Char;
                case DataType.SByte: return TypePrecedence.SByte;
                case DataType.Byte: return TypePrecedence.Byte;
                case DataType.Int16: return TypePrecedence.Int16;
                case DataType.UInt16: return TypePrecedence.UInt16;
                case DataType.Int32: return TypePrecedence.Int32;
                case DataType.UInt32: return TypePrecedence.UInt32;
                case DataType.Int64: return TypePrecedence.Int64;
                case DataType.UInt64: return TypePrecedence.UInt64;
                case DataType.Single: return TypePrecedence.Single;
                case DataType.Double: return TypePrecedence.Double;
                case DataType.Decimal: return TypePrecedence.Decimal;
                case DataType.DateTime: return TypePrecedence.DateTime;
                case DataType.TimeSpan: return TypePrecedence.TimeSpan;
                case DataType.String: return TypePrecedence.String;
            }
            return TypePrecedence.Error;
        }

        /// <summary>
        /// Inverse of GetPrecedence; any unmapped rank, Error included, gives Empty.
        /// </summary>
        public static DataType GetPrecedenceType(TypePrecedence code)
        {
            switch (code)
            {
                case TypePrecedence.Char: return DataType.Char;
                case TypePrecedence.String: return DataType.String;
                case TypePrecedence.Boolean: return DataType.Boolean;
                case TypePrecedence.SByte: return DataType.SByte;
                case TypePrecedence.Byte: return DataType.Byte;
                case TypePrecedence.Int16: return DataType.Int16;
                case TypePrecedence.UInt16: return DataType.UInt16;
                case TypePrecedence.Int32: return DataType.Int32;
                case TypePrecedence.UInt32: return DataType.UInt32;
                case TypePrecedence.Int64: return DataType.Int64;
                case TypePrecedence.UInt64: return DataType.UInt64;
                case TypePrecedence.Decimal: return DataType.Decimal;
                case TypePrecedence.Single: return DataType.Single;
                case TypePrecedence.Double: return DataType.Double;
                case TypePrecedence.TimeSpan: return DataType.TimeSpan;
                case TypePrecedence.DateTime: return DataType.DateTime;
            }
            return DataType.Empty;
        }

        /// <summary>
        /// Null yields Empty without looking at the table.
        /// </summary>
        public static DataType GetDataType(object value)
        {
            return ((null != value) ? GetDataType(value.GetType()) : DataType.Empty);
        }

        public static DataType GetDataType(Type dataType)
        {
            // Double, String, Int32 and Decimal are answered here without scanning the table.
            if (dataType == typeof(Double))
            {
                return DataType.Double;
            }
            if (dataType == typeof(String))
            {
                return DataType.String;
            }
            if (dataType == typeof(Int32))
            {
                return DataType.Int32;
            }
            if (dataType == typeof(Decimal))
            {
                return DataType.Decimal;
            }
            // Linear scan in which the matching slot index is the result, so typeof(Guid), stored
            // at slot 19, returns (DataType)19.
            for (int i = 0; i < types.Length; ++i)
            {
                if (dataType == types[i])
                {
                    return (DataType)i;
                }
            }
            // Fallback for types not in the table, such as enums, whose TypeCode is that of their
            // underlying integer type; the TypeCode is cast numerically to DataType, and
            // TypeCode.Object gives Empty.
            TypeCode code = Type.GetTypeCode(dataType);
            if (TypeCode.Object != code)
            {
                return (DataType)code;
            }
            return DataType.Empty;
        }

        /// <summary>
        /// Reads the table directly: values outside 0 to 23 throw IndexOutOfRangeException, and 0
        /// returns null.
        /// </summary>
        public static Type GetType(DataType dataType)
        {
            return types[(int)dataType];
        }
        
        /// <summary>
        /// Null and DBNull.Value read as false. A string goes through Boolean.Parse, which accepts
        /// "true" or "false" in any letter case, and a parse failure is rethrown as a conversion
        /// ExpressionException that wraps the parse error. Any other type, numbers included, throws
        /// with no inner exception.
        /// </summary>
        public static bool ToBoolean(object value)
        {
            if (value is Boolean)
            {
                return (Boolean)value;
            }
            if (IsUnknown(value))
            {
                return false;
            }
            if (value is string)
            {
                try
                {
                    return Boolean.Parse((string)value);
                }
                catch (Exception e)
                {
                    throw ExpressionException.DataValueConvertion(value, typeof(bool), e);
                }
            }
            throw ExpressionException.DataValueConvertion(value, typeof(bool), null);
        }

        public static DataType ResultType(DataType left, DataType right, bool leftIsConstant, bool rightIsConstant, Operator op)
        {
            // A Guid combines only with another Guid or a string, and a Guid paired with a string
            // resolves to String.
            if (Operator.IsRelational(op))
            {
                if (DataType.Guid == left && DataType.Guid == right)
                {
                    return left;
                }
                if (DataType.String == left && DataType.Guid == right)
                {
                    return left;
                }
                if (DataType.Guid == left && DataType.String == right)
                {
                    return right;
                }
            }
            // A zero rank on either side rejects the pair with Empty.
            int codeL = (int)GetPrecedence(left);
            int codeR = (int)GetPrecedence(right);
            if (0 == codeL || 0 == codeR)
            {
                return DataType.Empty;
            }
            // Logical operators accept only two Booleans.
            if (Operator.IsLogical(op))
            {
                if (DataType.Boolean == left && DataType.Boolean == right)
                {
                    return DataType.Boolean;
                }
                return DataType.Empty;
            }
            if ((Operator.Plus == op) && ((DataType.String == left) || (DataType.String == right)))
            {
                return DataType.String; // x + "y" = "xy", "z" + w = "zw"
            }
            // arithmetic

            TypePrecedence code = (TypePrecedence)Math.Max(codeL, codeR);
            // The operand with the higher TypePrecedence rank sets the candidate result; the
            // checks below reject it, turn it into Double, pick one side, or step it one rank up.
            DataType result = GetPrecedenceType(code);

            // Unless the candidate is String or Char, an arithmetical operator needs both sides
            // numeric, so a Boolean against a number gives Empty.
            if (Operator.IsArithmetical(op) &&
                (DataType.String != result) && // x + "value" = stringValue, etc
                (DataType.Char != result))
            {
                if (!IsNumeric(left) || !IsNumeric(right))
                {
                    return DataType.Empty;
                }
            }

            // Integer quotients widen to Double, so Int32 / Int32 yields Double.
            if ((Operator.Divide == op) && IsInteger(result))
            {
                return DataType.Double;
            }

            // IsSigned counts Single, Double and Decimal as signed, so Double with Byte is mixed,
            // while Char or Boolean never make a pair mixed.
            if (!IsMixed(left, right))
            {
                return result;
            }

            // When only one of leftIsConstant and rightIsConstant is set, the result takes the type
            // of the side whose flag is clear.
            if (leftIsConstant && !rightIsConstant)
            {
                // For example, a UInt32 constant on the left against an Int16 expression on the
                // right yields Int16.
                return right;
            }
            if (!leftIsConstant && rightIsConstant)
            {
                return left;
            }

            // When both sides are constant or neither is, a signed candidate is kept as it is.
            if (!IsUnsigned(result))
            {
                return result;
            }

            // An unsigned candidate is moved to the next rank up, but from rank 8 upward the pair
            // is refused as ambiguous.
            if ((8 <= (int)code))
            {
                throw ExpressionException.AmbiguousBinop(op, GetType(left), GetType(right));
            }
            return GetPrecedenceType(code + 1);
        }

        /// <summary>
        /// Only DBNull maps to DBNull.Value; every other type, Empty included, gives null.
        /// </summary>
        public static object GetNull(DataType type)
        {
            switch (type)
            {
                case DataType.Empty: return null;
                case DataType.DBNull: return DBNull.Value;
            }
            return null;
        }

        public static bool IsUnknown(object value)
        {
            return IsObjectNull(value);
        }

        /// <summary>
        /// DBNull.Value is the single DBNull instance, so a reference comparison is enough to
        /// detect it.
        /// </summary>
        public static bool IsObjectNull(object value)
        {
            return ((null == value) || (DBNull.Value == value));
        }

        /// <summary>
        /// Byte counts as unsigned while SByte counts as signed.
        /// </summary>
        public static bool IsUnsigned(DataType type)
        {
            return ((DataType.UInt16 == type) || (DataType.UInt32 == type) ||
                    (DataType.UInt64 == type) || (DataType.Byte == type));
        }

        /// <summary>
        /// Floating and decimal types count as signed, which makes IsMixed true for pairs such as
        /// Decimal with UInt32.
        /// </summary>
        public static bool IsSigned(DataType type)
        {
            return ((DataType.Int16 == type) || (DataType.Int32 == type) ||
                    (DataType.Int64 == type) || (DataType.SByte == type) ||
                    (IsFloat(type)));
        }

        public static bool IsFloat(DataType type)
        {
            return ((DataType.Single == type) || (DataType.Double == type) ||
                    (DataType.Decimal == type));
        }

        /// <summary>
        /// Char and Boolean are excluded; ResultType uses this test to turn integer division into
        /// Double.
        /// </summary>
        public static bool IsInteger(DataType type)
        {
            return ((DataType.Int16 == type) || (DataType.Int32 == type) ||
                    (DataType.Int64 == type) || (DataType.UInt16 == type) ||
                    (DataType.UInt32 == type) || (DataType.UInt64 == type) ||
                    (DataType.SByte == type) || (DataType.Byte == type));
        }

        public static bool IsNumeric(DataType type)
        {
            return IsFloat(type) || IsInteger(type);
        }

        public static bool IsMixed(DataType left, DataType right)
        {
            return ((IsSigned(left) && IsUnsigned(right)) || (IsUnsigned(left) && IsSigned(right)));
        }

        /// <summary>
        /// DBNull counts as empty here, matching how IsObjectNull treats DBNull.Value for values.
        /// </summary>
        public static bool IsNullOrEmpty(DataType type)
        {
            return ((DataType.Empty == type) || (DataType.DBNull == type));
        }
    }
}
