using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using StringBuilder = System.Text.StringBuilder;

namespace JALMEFEN.DbServices.Utils
{
    public static class StringUtils
    {

		/// <summary>
		/// The cache is trimmed back to this many searchers.
		/// </summary>
		const int MAX_CACHE_SIZE = 12;

		
		/// <summary>
		/// Search the <paramref name="haystack" /> (this string) for the provided
		/// <paramref name="needle" />, using a small bounded cache to decrease 
		/// the number of lookups needed in case of repeated searches.
		/// </summary>
		/// <remarks>
		/// Does not attempt to protect against thread contention - this is ok.
		/// </remarks>
		public static int IndexOfCi(this string haystack, string needle, int startPos = 0, int lookForwardLen = 0)
		{
			// The lookup comes first so that trimming runs only when a needle is added. Keys
			// compare ignoring case, so "ABC" and "abc" share one searcher; this is harmless
			// because the search ignores case anyway. A lookForwardLen of 0 searches to the end.
			if (!cache.TryGetValue(needle, out SearcherCaseInsensetive searcher))
			{
				// Under contention the factory may run twice, but only one searcher is kept.
				searcher = cache.GetOrAdd(needle, n => new SearcherCaseInsensetive(n));
				TrimCacheIfNeeded();
			}
			return searcher.indexIn(haystack, startPos, lookForwardLen);
		}

		private static ConcurrentDictionary<string, SearcherCaseInsensetive> cache = 
			new ConcurrentDictionary<string, SearcherCaseInsensetive>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Removes entries in unspecified order until at most 12 remain; the searcher just added
		/// may be among them, and the caller keeps using its own reference. Keys is a snapshot, so
		/// removing while iterating is allowed.
		/// </summary>
		private static void TrimCacheIfNeeded()
		{
			if(cache.Count > MAX_CACHE_SIZE)
			{
				foreach(var key in cache.Keys)
				{
					if(cache.Count <= MAX_CACHE_SIZE)
					{
						break;
					}
					cache.TryRemove(key, out _);
				}
			}
		}



		/// <summary>
		/// Извлекает из строки первую строку или <paramref name="minChars"/> первых символов, если в строке есть перевод строки.
		/// Признаком перевода строки является любая последовательность <c>'\n', '\r'</c>
		/// </summary>
		static char[] newlineChars = new char[] { '\n', '\r' };

        /// <param name="maxChars">Если задан, всегда будет перезатирать результат, если его длина больше заданной</param>
        public static string OneLineOrFistChars(this string src, int minChars = -1, int maxChars = -1)
        {
            // Cuts src at its first '\n' or '\r' and appends "…". E.g. "abc\ndefgh" gives "abc…".
            // With minChars 6 it gives "abc\nde…", and with minChars 20 the whole string. maxChars
            // only shortens a cut that is already being made, so a string with no line break is
            // returned whole. A line break at index 0 also returns src whole.
            int len = src.Length;
            int newLineIndex = src.IndexOfAny(newlineChars);
            int cutPosition = newLineIndex >=0 ? newLineIndex : -1;
            if (cutPosition >= 0 && minChars > cutPosition)
            {
                if (minChars >= len)
                {
                    cutPosition = -1;
                }
                else
                {
                    cutPosition = minChars;
                }
            }
            if (cutPosition > maxChars && maxChars > 0)
            {
                cutPosition = maxChars;
            }
            if (cutPosition <= 0)
            {
                return src;
            }
            return src.Substring(0, cutPosition) + "…" ; // U+2026
        }

        // Return a list of the beginnings of the occurrences of the original string that match the condition
        public static List<int> FindAllOccurencies(string original, string key, Func<int, string, int, bool> predicate)
        {
            // Occurrences rejected by the predicate resume the search one character on, so
            // overlapping candidates are still tried. The loop ends once fewer than key.Length
            // characters remain.
            var replacedPos = new List<int>();

            int keyLength = key.Length, l = original.Length, offSet = 0, next = -1, gap, x;

            do
            {
                next = original.IndexOf(key, offSet);
                if (-1 == next) { break; }

                gap = 1;

                if (predicate(next, original, keyLength))
                {
                    replacedPos.Add(next);

                    gap = gap + keyLength;
                }

                x = next + gap;
                offSet = x;

            } while (x <= l - keyLength);

            return replacedPos;
        }

        /// <summary>
        /// Applies the pairs in dictionary enumeration order, each to the result of the ones
        /// before. A replacement value can therefore be matched by a later key. All positions are
        /// collected first, then replaced.
        /// </summary>
        public static string ReplaceByDictionaryCheckPredicate(string original, Dictionary<string, string> replaces, Func<int, string, int, bool> predicate)
        {
            var result = original;
            foreach (var replace in replaces)
            {
                var firstPos = -1;
                var secondPos = -1;
                List<int> morePos = null;
                var from = replace.Key;
                int fromLength = from.Length, l = result.Length, offSet = 0, next = -1, gap, x;

                do
                {
                    next = result.IndexOf(from, offSet);
                    if (-1 == next) { break; }

                    gap = 1;

                    if (predicate(next, result, fromLength))
                    {
                        // The first two hits are kept in locals, so one or two hits allocate no
                        // list. Positions are increasing: firstPos < secondPos < every morePos.
                        if (-1 == firstPos) { firstPos = next; } else
                        if (-1 == secondPos) { secondPos = next; } else
                        (morePos ?? (morePos = new List<int>())).Add(next);

                        gap = gap + fromLength;
                    }

                    x = next + gap;
                    offSet = x;
                } while (x <= l - fromLength);

                if (firstPos != -1)
                {
                    var to = replace.Value;

                    if (secondPos >= 0 && morePos != null)
                    {
                        var sb = new StringBuilder(result);
                        // Replaces from the last position back, so earlier positions stay valid
                        // when to differs in length from the key.
                        for (int i = morePos.Count - 1; i >= 0; i--)
                        {
                            sb.Remove(morePos[i], fromLength).Insert(morePos[i], to);
                        }
                        sb.Remove(secondPos, fromLength).Insert(secondPos, to);
                        sb.Remove(firstPos, fromLength).Insert(firstPos, to);

                        result = sb.ToString();
                    } else
                    if (secondPos < 0)
                    {
                        result = result.Substring(0, firstPos) + to + result.Substring(firstPos + fromLength);
                    }
                    else
                    {
                        // The middle piece runs from the end of the first hit to the start of the
                        // second.
                        result = result.Substring(0, firstPos) + to + result.Substring(firstPos + fromLength, secondPos - firstPos - fromLength) + to + result.Substring(secondPos + fromLength);
                    }


                }
            }

            return result;
        }

        /// <summary>
        /// Replaces the keys in dictionary with the values for the given string. Checks for beginning and ending punctuation marks or spaces 
        /// to prevent replacing of a part of more complex words
        /// </summary>
        public static string WholeWordReplace(string original, Dictionary<string, string> replaces)
        {
            Func<int, string, int, bool> isWholeWord = (pos, result, keyLength) =>
            {
                // The chacter before the start in result is a punctuation mark or space
                if (pos > 0)
                {
                    var first = result[pos - 1];
                    if (!(char.IsPunctuation(first) || char.IsWhiteSpace(first))) return false;
                }
                // The chacter after the end in result is a punctuation mark or space
                if (pos + keyLength < result.Length)
                {
                    var second = result[pos + keyLength];
                    if (!(char.IsPunctuation(second) || char.IsWhiteSpace(second))) return false;
                }
                return true;
            };

            return ReplaceByDictionaryCheckPredicate(original, replaces, isWholeWord);
        }
    }

    public sealed class StringOrdinalIgnoreCaseEqualityComparer : System.Collections.Generic.EqualityComparer<string>
    {
        /// <summary>
        /// A single shared instance; the comparer keeps no state.
        /// </summary>
        public new static StringOrdinalIgnoreCaseEqualityComparer Instance { get; } = new StringOrdinalIgnoreCaseEqualityComparer();
        public override bool Equals(string x, string y)
        {
            return System.StringComparer.OrdinalIgnoreCase.Equals(x, y);
        }
        public override int GetHashCode(string obj)
        {
            // Hashes ignore case to stay consistent with Equals, so keys that differ only in case
            // land in the same bucket.
            return System.StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
        }

        /// <summary>
        /// Linear case-insensitive search that returns the first matching index. A null value
        /// matches a null element.
        /// </summary>
        public int IndexOf(string[] array, string value)
        {
            var l = array.Length;
            for (int a = 0; a < l; a++)
            {
                if (Equals(array[a], value))
                {
                    return a;
                }
            }
            return -1;
        }
    }
}
