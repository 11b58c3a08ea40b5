/*
 * Holds a line, column, start offset and fragment length for a span of text, and ToString shows
 * only line and column, e.g. "3: 14".
 */
namespace JALMEFEN.DbServices.Scripting
{
	public struct TextPosition
	{
		public int Line;
		public int Column;
		public int StartOffset;
		public int FragmentLength;

		public TextPosition(int line, int column, int startOffset, int fragmentLength)
		{
			Line = line;
			Column = column;
			StartOffset = startOffset;
			FragmentLength = fragmentLength;
		}

		public override string ToString() => $"{Line}: {Column}";
	}
}
