/*
 * Holds MySQL character set and collation names and builds string literals tagged with a character
 * set and a matching COLLATE clause.
 */
namespace JALMEFEN.DbServices.Points.MySql
{
	public static class MySqlCharsets
	{
		public const string UnicodeCharset = "utf8mb4";
		public const string UnicodeCollation = "utf8mb4_unicode_ci";
		public const string AsciiCharset = "latin1";
		public const string AsciiCollation = "latin1_general_ci";

		/// <summary>
		/// The value is appended unquoted after the introducer, so "'ab'" gives "_utf8mb4'ab'
		/// COLLATE utf8mb4_unicode_ci"; the caller supplies the quoting.
		/// </summary>
		public static string AsUnicodeCharsetWithCollation(string value) => "_" + UnicodeCharset + value + " COLLATE " + UnicodeCollation;
		public static string AsLatinCharsetWithCollation(string value) => "_" + AsciiCharset + value + " COLLATE " + AsciiCollation;
	}
}
