/*
 * Holds an ordered list of (expression, descending) pairs, started by the constructor and extended
 * fluently with then, and renders them as an ORDER BY clause.
 */
namespace JALMEFEN.DbServices.QueryObjectModel
{
    using System.Collections.Generic;
    using System.Text;
    using JALMEFEN.DbServices.Points.DbmsBase;

    public class YaqlOrder : YaqlArgument
    {
        public readonly List<System.Tuple<YaqlScalar, bool>> Orders = new List<System.Tuple<YaqlScalar, bool>>();

        public YaqlOrder(YaqlScalar scalar, bool desc) => this.Orders.Add(System.Tuple.Create(scalar, desc));

        public YaqlOrder then(YaqlScalar scalar, bool desc = false)
        {
            this.Orders.Add(System.Tuple.Create(scalar, desc));
            return this;
        }

        public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
        {
            // An empty list renders as an empty string, so the result can be appended to a query
            // unconditionally.
            if (this.Orders.Count <= 0) return string.Empty;

            var sb = new StringBuilder();

            // Starts with a space so the clause can be appended directly. For (a, asc) then (b,
            // desc), the result is " ORDER BY a, b DESC".
            sb.Append(" ORDER BY ");

            bool isFirst = true;
            foreach (System.Tuple<YaqlScalar, bool> order in this.Orders)
            {
                if (!isFirst) sb.Append(", ");
                else
                    isFirst = false;
                sb.Append(order.Item1.ToSql(scripter, options));
                if (order.Item2) sb.Append(" DESC");
            }

            return sb.ToString();
        }
    }
}
