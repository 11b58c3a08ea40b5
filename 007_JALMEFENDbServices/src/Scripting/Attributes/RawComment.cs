using JALMEFEN.DbServices.Points.DbmsBase;
using System;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
    /// <summary>
    /// Coments used in sql code, using double dashes.
    /// </summary>
	public class RawComment : BatchAttributeBase
	{
		private static readonly string[] aliases = new string[] { "Comment" };
		public override string[] Aliases { get { return aliases; } }

		public string Text;

		/// <summary>
		/// Written back as a double-dash SQL line comment, so Text must not contain a line break or
		/// the rest lands outside the comment.
		/// </summary>
		public override string ToAttributeString()
		{
			var format = new String('-', 2) + "{0}";
			return String.Format(format, Text);
		}
	}
}
