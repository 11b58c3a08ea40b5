/*
 * String helpers. Intern keeps one shared instance per distinct string value in a process-wide
 * table. The remaining methods scan part of a string for whitespace boundaries and extract the
 * next or previous whitespace-delimited word. Forward scans cover from up to but not including
 * till, backward scans run from from down to till inclusive, and -1 means not found.
 */
using System.Collections;
using System.Collections.Generic;

namespace JALMEFEN.DbServices
{
    public static class StringExtensions
    {
        /// <summary>
        /// Entries are never removed, so each distinct non-empty string passed to Intern stays
        /// referenced for the life of the process.
        /// </summary>
        private static Dictionary<string, string> _stringKeys = new Dictionary<string, string>();

        public static string Intern(this string stringKey)
        {
            if (string.IsNullOrEmpty(stringKey))
            {
                return stringKey;
            }
            string result;
            // Dictionary does not allow concurrent writes, so lookup and insert happen under one
            // lock. The first instance stored for a value is returned for every equal string
            // later.
            lock (((ICollection)_stringKeys).SyncRoot)
            {
                if (!_stringKeys.TryGetValue(stringKey, out result))
                {
                    _stringKeys[stringKey] = result = stringKey;
                }
            }
            return result;
        }

        public static int IndexOfNonWhiteSpace(this string text, int from = 0, int till = -1)
        {
            // A till below from, such as the default -1, means the end of the text. From 3 with
            // till -1 scans from 3 to Length-1.
            till = till < from ? text.Length : till;
            for (int i = from; i < till; i++)
            {
                if (!char.IsWhiteSpace(text[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        public static int IndexOfWhiteSpace(this string text, int from = 0, int till = -1)
        {
            till = till < from ? text.Length : till;
            for (int i = from; i < till; i++)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        public static int IndexOfLastNonWhiteSpace(this string text, int from = -1, int till = 0)
        {
            // A from below till, such as the default -1, means start at the last character. The
            // scan then moves left down to till inclusive.
            from = from < till ? text.Length - 1 : from;
            for (int i = from; i >= till; i--)
            {
                if (!char.IsWhiteSpace(text[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        public static int IndexOfLastWhiteSpace(this string text, int from = -1, int till = 0)
        {
            from = from < till ? text.Length - 1 : from;
            for (int i = from; i >= till; i--)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        public static string GetNextWord(this string text, out int wordEnd, int from = 0, int till = -1)
        {
            till = till < from ? text.Length : till;
            // For '  ab cd' from 0, the word starts at 2 and ends at the space at 4, so 'ab' is
            // returned with wordEnd 4 for the next call to start from. With no word left, wordEnd
            // is till and the result is empty.
            int wordStart = IndexOfNonWhiteSpace(text, from, till);
            if (wordStart < 0)
            {
                wordEnd = till;
                return string.Empty;
            }
            wordEnd = IndexOfWhiteSpace(text, wordStart, till);
            if (wordEnd < 0)
            {
                wordEnd = till;
            }
            return text.Substring(wordStart, wordEnd - wordStart);
        }

        public static string GetPrevWord(this string text, out int wordStart, int from = -1, int till = 0)
        {
            from = from < till ? text.Length - 1 : from;
            int wordEnd = IndexOfLastNonWhiteSpace(text, from, till);
            if (wordEnd < 0)
            {
                wordStart = till;
                return string.Empty;
            }
            // For 'ab cd' with defaults, wordEnd is 4 and the space at 2 gives wordStart 3 and
            // 'cd'. With no whitespace before the word, -1 + 1 makes wordStart 0.
            wordStart = IndexOfLastWhiteSpace(text, wordEnd, till) + 1;
            return text.Substring(wordStart, wordEnd - wordStart + 1);
        }
    }
}
