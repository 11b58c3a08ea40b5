using System.Collections.Generic;

namespace PatchTool.SqlServices.DbAccessor
{
    /// <summary>
    /// Runs queries on the site's database, each in its own connection and transaction.
    /// </summary>
    internal interface IDbAccessor
    {
        /// <summary>
        /// Returns the number of rows affected.
        /// </summary>
        int Execute(string query, object param = null);

        /// <summary>
        /// Returns the identity value of the inserted row.
        /// </summary>
        int ExecuteAndGetIdentity(string query, object param = null);

        IEnumerable<T> Query<T>(string query, object param = null) where T : class;
    }
}
