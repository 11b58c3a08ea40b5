namespace JALMEFEN.DbServices.QueryObjectModel
{
    /// <summary>
    /// Base class for visitors that are handed a YaqlTable through visit.
    /// </summary>
    public abstract class YaqlVisitor
    {
        public abstract void visit(YaqlTable table);
    }
}
