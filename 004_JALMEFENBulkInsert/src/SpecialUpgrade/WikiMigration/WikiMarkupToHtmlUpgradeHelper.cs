/*
 * Shared helpers: composite key strings, link and extension normalization, and converters that
 * treat null or DBNull database values as defaults.
 */
using System;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.WikiMigration
{
    internal static class WikiMarkupToHtmlUpgradeHelper
    {
        public static string PageNameKey(int companyId, Guid wikiId, string name)
        {
            // Example: company 5, wiki g and page "Start" give "5|g|Start".
            return companyId.ToString() + "|" + wikiId.ToString() + "|" + name;
        }

        public static string NameKey(int companyId, string name)
        {
            return companyId.ToString() + "|" + name;
        }

        /// <summary>
        /// URL-decodes the link, then strips a leading integer prefix that ends in a colon.
        /// "12%3Areport.pdf" becomes "report.pdf". "file:x" stays unchanged because "file" is not
        /// an integer, and a colon in the first position is kept.
        /// </summary>
        public static string NormalizeFileLink(string link)
        {
            string normalized = System.Web.HttpUtility.UrlDecode(link);
            int colon = normalized.IndexOf(':');

            if (colon > 0 && int.TryParse(normalized.Substring(0, colon), out _))
            {
                normalized = normalized.Substring(colon + 1);
            }

            return normalized;
        }

        public static string NormalizeExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return extension;
            }

            // Examples: "Pdf" becomes ".pdf" and ".PNG" becomes ".png".
            return (extension[0] == '.' ? extension : "." + extension).ToLowerInvariant();
        }

        public static bool ToBool(object value)
        {
            // null and DBNull give false.
            return value != null && value != DBNull.Value && Convert.ToBoolean(value);
        }

        public static int ToInt(object value)
        {
            // null and DBNull give 0, which is what missing revision ids become.
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        public static int? ToNullableInt(object value)
        {
            return value == null || value == DBNull.Value ? (int?)null : Convert.ToInt32(value);
        }

        public static Guid ToGuid(object value)
        {
            // A value that is not a Guid is parsed from its string form, and a null or DBNull
            // value fails that parse, so nullable columns use ToNullableGuid.
            return value is Guid guid ? guid : new Guid(Convert.ToString(value));
        }

        public static Guid? ToNullableGuid(object value)
        {
            return value == null || value == DBNull.Value ? (Guid?)null : ToGuid(value);
        }

        public static string ToString(object value)
        {
            // Returns null rather than an empty string for missing values, so callers must check
            // for null.
            return value == null || value == DBNull.Value ? null : Convert.ToString(value);
        }
    }
}
