/*
 * A join of one table source into a query. It defaults to INNER and renders as "<type> JOIN
 * <source> ON(<condition>)", except for CROSS joins, which carry no condition.
 */
namespace JALMEFEN.DbServices.QueryObjectModel
{
    using JALMEFEN.DbServices.Model.Schema;
    using JALMEFEN.DbServices.Points.DbmsBase;

    public class YaqlJoinCommon : YaqlJoin
    {
        public YaqlTable Source { get; private set; }

        public YaqlCondition Condition { get; set; }

        public YaqlJoinType Join { get; set; }

        public YaqlJoinCommon(YaqlTable source)
        {
            this.Source = source;
            this.Join = YaqlJoinType.INNER;
        }

        public virtual string toSql(CommandScripter sql, SqlGenerationOptions options = null)
        {
            // For an INNER join on table Orders, this renders "INNER JOIN <quoted Orders>
            // ON(<condition>)"; for CROSS, the ON clause is omitted.
            return this.Join == YaqlJoinType.CROSS
                ? $"{this.Join} JOIN {this.Source.ToSql(sql, options)}"
                : $"{this.Join} JOIN {this.Source.ToSql(sql, options)} ON({this.Condition.ToSql(sql, options)})";
        }

        public override string ToString()
        {
            // Renders with the generic MS SQL scripter, so the text uses that dialect's quoting.
            return this.toSql(Points.MsSql.PointMsSqlServer.GenericScripter);
        }

        public void ValidateTableNames(IDataSchema validNames)
        {
            this.Source.ValidateTableName(validNames);
            // Condition may be null for a CROSS join.
            this.Condition?.ValidateTableNames(validNames);
        }
    }
}
