/*
 * Extension methods that append sequences to a StringBuilder as separated lists, each returning
 * the same builder for chaining. The comma overloads forward to two workers. One walks an
 * IEnumerable with an optional filter and a prefix written only before the first kept element. The
 * other walks two parallel collections by index. AppendJoined takes a caller-chosen separator, and
 * AppendSingle adds one item, separated only when the builder already holds text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JALMEFEN.DbServices
{
    public static class StringBuilderExtensions
    {
        public static StringBuilder AppendJoinedByComma<T>(this StringBuilder result, IEnumerable<T> collection, Func<T, string> fnToString = null, Predicate<T> fitler = null)
        {
            // The (string)null cast selects the prefix overload. The lambda uses fnToString when
            // given, otherwise ToString, which throws on a null element.
            return AppendJoinedByComma(result, collection, (string)null, (T elt, StringBuilder sb) =>
            {
                sb.Append(fnToString == null ? elt.ToString() : fnToString(elt));
            }, fitler);
        }

        public static StringBuilder AppendJoinedByComma<T>(this StringBuilder result, IEnumerable<T> collection, Action<T, StringBuilder> fnAppend, Predicate<T> filter = null)
        {
            // Passes no prefix. A null fnAppend makes the worker append the element through
            // StringBuilder.Append.
            return AppendJoinedByComma(result, collection, (string)null, fnAppend, filter);
        }

        public static StringBuilder AppendJoinedByComma<T>(this StringBuilder result, IEnumerable<T> collection, string prefix, Action<T, StringBuilder> fnAppend, Predicate<T> filter = null)
        {
            bool first = true;
            // The filter runs per element during enumeration, and rejected elements neither get a
            // separator nor count as first. For [1,2,3], keeping odd values with prefix 'IN '
            // appends 'IN 1, 3'.
            foreach (var elt in collection.Where(e => filter == null || filter(e)))
            {
                if (!first)
                {
                    result.Append(", ");
                }
                else
                {
                    first = false;
                    // The prefix is written only if some element passes the filter, so an empty
                    // result leaves the builder unchanged.
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        result.Append(prefix);
                    }
                }
                if (fnAppend == null)
                {
                    result.Append(elt);
                }
                else
                {
                    fnAppend(elt, result);
                }
            }
            return result;
        }

        public static StringBuilder AppendJoinedByComma<TA, TB>(this StringBuilder result, TA[] data1, IList<TB> data2, Action<TA, TB, StringBuilder> fnAppend, Func<TA, TB, bool> filter = null)
        {
            bool first = true;
            // Runs over data1's length and reads data2 at the same index, so data2 needs at least
            // as many items. Any extra items in data2 are ignored. This overload takes no prefix.
            for (int i = 0; i < data1.Length; i++)
            {
                var a = data1[i];
                var b = data2[i];
                if (filter == null || filter(a, b))
                {
                    if (!first)
                    {
                        result.Append(", ");
                    }
                    else
                    {
                        first = false;
                    }
                    fnAppend(a, b, result);
                }
            }
            return result;
        }

        public static StringBuilder AppendJoinedByComma<TA, TB>(this StringBuilder result, TA[] data1, IList<TB> data2, Func<TA, TB, string> fnToString, Func<TA, TB, bool> filter = null)
        {
            return AppendJoinedByComma(result, data1, data2, (TA a, TB b, StringBuilder sb) =>
            {
                sb.Append(fnToString(a, b));
            }, filter);
        }

        /// <summary>
        /// A null collection appends nothing. The prefix precedes the first element and the infix
        /// separates the rest, so [a,b] with prefix '(' and infix '|' gives '(a|b'. No closing text
        /// is added.
        /// </summary>
        public static StringBuilder AppendJoined<T>(this StringBuilder result, IEnumerable<T> collection, string prefix, string infix, Func<T, string> fnToString = null)
        {
            bool first = true;
            if (collection != null)
            {
                foreach (var elt in collection)
                {
                    if (!first)
                    {
                        result.Append(infix);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(prefix))
                        {
                            result.Append(prefix);
                        }
                        first = false;
                    }
                    result.Append(fnToString == null ? elt.ToString() : fnToString(elt));
                }
            }
            return result;
        }

        public static StringBuilder AppendSingle<T>(this StringBuilder result, T elt, string infix, Func<T, string> fnToString = null)
        {
            // The test is the builder's whole current length, so any earlier text, not only
            // earlier AppendSingle calls, triggers the infix.
            if (result.Length > 0)
            {
                result.Append(infix);
            }
            result.Append(fnToString == null ? elt.ToString() : fnToString(elt));
            return result;
        }
    }
}
