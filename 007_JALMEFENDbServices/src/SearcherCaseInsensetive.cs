using System;

namespace JALMEFEN.DbServices
{
    /// <summary>
    /// Is intended for optimal search of a sequence of single-byte characters in the text without taking into account the register.
    /// </summary>
    public class SearcherCaseInsensetive
    {
        private readonly string lCaseStr;
        private readonly string uCaseStr;
        private readonly char lb;
        private readonly char rb;
        private readonly int needleLength;

        /// <summary>
        /// </summary>
        /// <param name="str">The string that you searching for</param>
        /// <param name="leftBracket">The character which will open the section with text excluded from the search</param>
        /// <param name="rightBracket">The character which will close the section with text excluded from the search</param>
        public SearcherCaseInsensetive(string str, char leftBracket = default(char), char rightBracket = default(char))
        {
            // Both case forms are computed once. A character matches if it equals either form at
            // the same index, so str is expected to keep its length when its case changes.
            lCaseStr = str.ToLowerInvariant();
            uCaseStr= str.ToUpperInvariant();
            needleLength = str.Length;
            lb = leftBracket;
            rb = rightBracket;
        }

        /// <summary>
        /// The method of search for indexOf with case-insensitive string in a text collection from position
        /// </summary>
        /// <param name="text">The text to look in</param>
        /// <param name="start">The position from which the search will start</param>
        /// <param name="searchDistance">The number of characters to look on the text</param>
        public int indexIn(string text, int start, int searchDistance = default(int))
        {
            int depth = 0;
            // A distance of 0 means search to the end of text.
            if (searchDistance == 0) { searchDistance = text.Length - start; }
            // Only start positions where the whole needle fits are tried. E.g. distance 10 and
            // needle length 3 give c from 0 to 7.
            for (int c = 0; c <= searchDistance - needleLength; c++)
            {
                var ch = text[start + c];
                // Bracket characters adjust the nesting depth, and a match is accepted only at
                // depth 0. With the default '\0' brackets, only NUL characters change the depth.
                if (ch == lb)
                { depth++; continue; }
                if (ch == rb)
                { depth--; continue; }
                if(depth==0)
                {
                    int matchedCount = 0;
                    for (int q = 0; q < needleLength; q++)
                    {
                        var w = text[start + c + q];
                        if (w != uCaseStr[q] && w != lCaseStr[q]) { break; }
                        matchedCount++;
                    }
                    // The result is an index into text, not an offset from start.
                    if (matchedCount == needleLength) { return start + c; }
                }
            }
            return -1;
        }
    }
}
