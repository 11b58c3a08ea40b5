/*
 * Reads the MarketAdaptation table through a database point and turns each row whose Description
 * is a valid region name into an entry carrying the ID, the resulting RegionInfo and the
 * Description text. Rows that do not yield a region are dropped without error, and a schema
 * without the table yields an empty list.
 */
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QueryObjectModel = JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.BulkInsert
{
    namespace Installer
    {
        public class MarketAdaptationManager
        {
            public string MarketAdaptationId { get; set; }
            public RegionInfo Region { get; set; }
            public string Description { get; set; }

            /// <summary>
            /// Get installer packages available for installation
            /// </summary>
            public static IEnumerable<MarketAdaptationManager> GetMarketAdaptation(PointDbmsBase point)
            {
                var res = new List<MarketAdaptationManager>();
                var query = new QueryObjectModel.YaqlTableQuery(QueryObjectModel.Yaql.schemaTable("MarketAdaptation"));
                query.Columns.Add(new QueryObjectModel.YaqlScalarAlilased(QueryObjectModel.Yaql.column("MarketAdaptationID")));
                query.Columns.Add(new QueryObjectModel.YaqlScalarAlilased(QueryObjectModel.Yaql.column("Description")));

                // Only the two queried columns are passed on to selectTable; a schema without the
                // MarketAdaptation table gives null here.
                var columns = point.Schema.GetTable("MarketAdaptation")?.Columns.Where(
                                    col =>
                                        col.Name.Equals("MarketAdaptationID", StringComparison.OrdinalIgnoreCase)
                                        || col.Name.Equals("Description", StringComparison.OrdinalIgnoreCase)
                                ).ToList();

                if (columns == null)
                {
                    return res;
                }

                // row[0] and row[1] follow the order the columns were added to query: ID, then
                // Description.
                foreach (var row in point.selectTable(query, columns))
                {
                    RegionInfo regionInfo;
                    try
                    {
                        // Description doubles as the region name, for example "US" or "en-US"; any
                        // value RegionInfo rejects skips the row, including null, whose
                        // ArgumentNullException is a subclass of ArgumentException.
                        regionInfo = new RegionInfo((string)row[1]);
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    // Description keeps the raw text that produced the region.
                    res.Add(new MarketAdaptationManager
                    {
                        MarketAdaptationId = (string)row[0],
                        Region = regionInfo,
                        Description = (string)row[1],
                    });
                }

                return res;
            }
        }
    }
}
