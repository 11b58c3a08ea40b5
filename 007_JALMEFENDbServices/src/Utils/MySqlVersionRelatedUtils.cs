/*
 * Builds MySQL expressions that yield the current identity value of a named table, choosing by
 * server version. For 8.0.3 or later, it reads AUTO_INCREMENT from information_schema for the
 * current database and falls back to 1 when no row matches. For older servers it calls
 * ident_current with the table name. The table name is inserted between single quotes by
 * string.Format.
 */
using System;

namespace JALMEFEN.DbServices.Utils
{
    public static class MySqlVersionRelatedUtils
    {
        // https://dev.mysql.com/doc/refman/8.0/en/information-functions.html#function_last-insert-id
        const string _identCurrentQuery = /*lang=mysql*/"(SELECT COALESCE((SELECT `AUTO_INCREMENT` FROM information_schema.tables WHERE table_schema = DATABASE() AND TABLE_NAME = '{0}' LIMIT 1), 1))";
        const string _identCurrentFunctionQuery = /*lang=mysql*/"ident_current('{0}')";
        public const string SmartIdentCurrentQuery = /*lang=mysql*/
            "SELECT IF(STRCMP('8.0.3', @@Version) > -1, (SELECT COALESCE((SELECT `AUTO_INCREMENT` FROM information_schema.tables WHERE table_schema = DATABASE() AND TABLE_NAME = '{0}' LIMIT 1), 1)), ident_current('{0}'))";

        private static readonly Version _smartIdentMinVersion = new Version(8, 0, 3);

        public static bool UseSmartIdent(this Version serverVersion)
        {
            // Version compares component by component, so 8.0.12 qualifies. A Version built as 8.0
            // has no build part and compares below 8.0.3.
            return serverVersion >= _smartIdentMinVersion;
        }

        /// <summary>
        /// e.g. server 8.0.3 with table T yields the information_schema subquery for 'T', while 5.7
        /// yields ident_current('T').
        /// </summary>
        public static string SmartIdentCurrent(string tableName, Version serverVersion)
        {
            if (!UseSmartIdent(serverVersion))
                return IdentCurrentFunction(tableName);
            return IdentCurrent(tableName);
        }

        private static string IdentCurrent(string tableName)
        {
            return string.Format(_identCurrentQuery, tableName);
        }

        private static string IdentCurrentFunction(string tableName)
        {
            return string.Format(_identCurrentFunctionQuery, tableName);
        }
    }
}
