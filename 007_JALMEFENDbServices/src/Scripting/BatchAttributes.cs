/*
 * Parses attribute lines of SQL batch scripts into attribute objects. A line whose third character
 * is '-' becomes a Display attribute named by the rest. A line with '[' ... ']' there is split
 * into an optional platform part, an operation name and a bracketed parameter list. The operation
 * name is looked up case-insensitively among the aliases declared by every concrete
 * BatchAttributeBase class in the loaded assemblies. A new instance of the matching type then
 * reads the parameters as name/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Scripting
{
    public static class BatchAttributes
    {
        static readonly object[] noArguments = new object[0];
        /// <summary>
        /// Built once, on first use. One instance of each attribute type is created through its
        /// public parameterless constructor to read its aliases. Dictionary.Add throws if two types
        /// declare the same alias, ignoring case.
        /// </summary>
        static readonly Lazy<Dictionary<string, Type>> AliasesToAttributes = new Lazy<Dictionary<string, Type>>(() =>
        {
            var res = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            foreach (var attributeType in typeof(Attributes.BatchAttributeBase).EnumarateImplementationsAcrossAllLoadedAssemblies())
            {
                var dummy = Activator.CreateInstance(attributeType, noArguments) as Attributes.BatchAttributeBase;
                foreach (var a in dummy.Aliases)
                {
                    res.Add(a, attributeType);
                }
            }
            return res;
        });


        public static Attributes.BatchAttributeBase parse(string line, PositionInFile pos)
        {
            if(string.IsNullOrWhiteSpace(line))
            {
                return null;
            }
            var trimmed = line.TrimEnd();
            // Lines of two characters or fewer, after trailing whitespace is removed, carry no
            // attribute.
            if(trimmed.Length <= 2 || trimmed == "--")
            {
                return null;
            }
            // Only the third character is examined, e.g. '---Section' yields a Display attribute
            // named 'Section'.
            if(trimmed[2]=='-')
            {
                return new Attributes.Display() { Name = trimmed.Substring(3) };
            }
            if (trimmed[2] != '[') { return null; }
            if (trimmed[trimmed.Length - 1] != ']') { throw new ArgumentException(pos + " - Found attribute without closing bracket: " + trimmed); }
            // Drops the first three characters and the closing bracket: '--[Op(a=1)]' becomes
            // 'Op(a=1)'.
            trimmed = trimmed.Substring(3, trimmed.Length - 4);
            // The text is passed by ref, and what remains after this call is split into operation
            // and parameters. The platforms are applied to the result last.
            DbmsPlatform? platforms = Attributes.PlatformForAttributeReaderWriter.ReadPlatforms(ref trimmed);
            string op, param;
            RemoveOuterBrackets(trimmed, out op, out param);
            Type attributeType;
            if (!AliasesToAttributes.Value.TryGetValue(op, out attributeType))
                throw new ArgumentException(pos + " - No attribute type is known to use the syntax: " + trimmed);
            if(!typeof(Attributes.BatchAttributeBase).IsAssignableFrom(attributeType))
                throw new ArgumentException(pos + " - Attribute type " + attributeType.Name + " not assignable from BatchAttributeBase");
            // The parameterless constructor is used again, and parameters are applied afterwards
            // through ReadParameters.
            Attributes.BatchAttributeBase result = (Attributes.BatchAttributeBase) Activator.CreateInstance(attributeType);
            List < KeyValuePair<string, string> > parameters = parseParameters(param);
            result.ReadParameters(parameters);
            result.ForPlatform = platforms;
            return result;
        }
        /// <summary>
        /// Splits at the first '(' and the last ')', so nested brackets stay in the parameters. '
        /// Op ( a=1, b=(2) ) ' gives opCode 'Op' and parameters 'a=1, b=(2)'. With no brackets the
        /// whole trimmed text is the opCode and parameters are empty. With only one kind of bracket
        /// it throws.
        /// </summary>
        internal static void RemoveOuterBrackets(string text, out string opCode, out string parameters)
        {
            int leftBracketPos = text.IndexOf('(');
            int rightBracketPos = text.LastIndexOf(')');
            if (leftBracketPos < 0 && rightBracketPos < 0)
            {
                opCode = text.Trim();
                parameters = string.Empty;
            }
            else if (leftBracketPos >= 0 && rightBracketPos > 0)
            {
                opCode = text.Substring(0, leftBracketPos).Trim();
                parameters = text.Substring(leftBracketPos + 1, rightBracketPos - leftBracketPos - 1).Trim();
            }
            else throw new ArgumentException("Brackets are not balanced in line: " + text);
        }
        /// <summary>
        /// Splits a comma-separated list of name=value pairs. Whitespace outside double quotes is
        /// dropped, and commas and equals signs inside quotes are kept. For 'a=1, b="x, y", c' the
        /// result is (a, 1), (b, x, y), (c, null).
        /// </summary>
        static List<KeyValuePair<string, string>> parseParameters(string parameterString)
        {
            const char BACKSLASH = '\\';
            const char EQUALSIGN = '=';
            const char QUOTE = '\"';
            const char COMMA = ',';

            int ln = parameterString.Length;
            bool insideQuotedString = false, escapedChar = false, readingArgument = true;
            string argName = null;
            List< KeyValuePair<string, string> > result = new List< KeyValuePair<string, string> >();
            StringBuilder current = new StringBuilder();
            for (int position = 0; position < ln; ++position)
            {
                char next = parameterString[position];
                // escapedChar lasts only for the one character after a backslash, and the
                // backslash itself is not kept. Two backslashes yield one backslash, and a
                // backslash before a quote keeps that quote from toggling quoting.
                bool wasEscapeChar = escapedChar;
                escapedChar = false;
                switch (next)
                {
                    case '\t':
                    case '\n':
                    case '\r':
                    case ' ':
                    case '\u00A0':
                        if (!insideQuotedString) continue;
                        break;
                    case COMMA:
                        if (insideQuotedString)
                        {
                            break;
                        }
                        if (!readingArgument)
                        {
                            if (!string.IsNullOrWhiteSpace(argName))
                            {
                                string value = current.Length > 0 ? getStringNoOuterQuotes(current) : null;
                                result.Add(new KeyValuePair<string, string>(removeOuterQuotes(argName), value));
                            }
                            argName = null;
                            current.Clear();
                            readingArgument = true;
                        }
                        continue;
                    case EQUALSIGN:
                        if (insideQuotedString)
                        {
                            break;
                        }
                        if (readingArgument)
                        {
                            readingArgument = false;
                            argName = current.ToString();
                            current.Clear();
                        }
                        continue;
                    case QUOTE:
                        if (!wasEscapeChar) insideQuotedString = !insideQuotedString;
                        break;
                    case BACKSLASH:
                        if (!wasEscapeChar)
                        {
                            escapedChar = true;
                            continue;
                        }
                        break;
                }
                current.Append(next);
            }
            // The last pair has no trailing comma, so it is flushed here. A lone name without '='
            // is added with a null value.
            if (!string.IsNullOrWhiteSpace(argName))
            {
                result.Add(new KeyValuePair<string, string>(removeOuterQuotes(argName), getStringNoOuterQuotes(current)));
            }
            else if (current.Length > 0)
            {
                argName = current.ToString();
                if (!string.IsNullOrWhiteSpace(argName)) result.Add(new KeyValuePair<string, string>(removeOuterQuotes(argName), null));
            }

            return result;
        }
        /// <summary>
        /// Strips a matching first and last character only when the name is longer than two
        /// characters and starts with a non-alphanumeric character. "id" in double quotes becomes
        /// id, and #id# becomes id too.
        /// </summary>
        private static string removeOuterQuotes(string key)
        {
            if (key.Length <= 2 || char.IsLetterOrDigit(key[0]) || key[0] != key[key.Length - 1]) return key;
            return key.Substring(1, key.Length - 2);
        }
        /// <summary>
        /// Unlike removeOuterQuotes, only double quotes are removed, and only from values longer
        /// than two characters, so a bare pair of quotes stays as it is.
        /// </summary>
        private static string getStringNoOuterQuotes(StringBuilder sb)
        {
            string res;
            if (sb.Length > 2 && sb[0] == sb[sb.Length - 1] && sb[0] == '\"') res = sb.ToString(1, sb.Length - 2);
            else res = sb.ToString();
            return res;
        }
    }
}
