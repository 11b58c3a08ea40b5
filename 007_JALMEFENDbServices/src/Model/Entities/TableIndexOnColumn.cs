/*
 * Describes one column of an index: sort direction, width and db type. The name is trimmed and
 * passed through ValrirexDb.GetCommonReferenceToColumnName.
 */
using System.Data;

namespace JALMEFEN.DbServices.Model.Entities
{
    public class TableIndexOnColumn : TableEntityBase
    {
        internal SqlDbType DbType;
        public bool IsDesc;
        public int Width;

        public TableIndexOnColumn(string name)
        {
            Name = ValrirexDb.GetCommonReferenceToColumnName(name?.Trim());
        }

        public override string ToString()
        {
            return $"{Name} {(IsDesc ? "DESC" : "ASC")}";
        }

        public TableIndexOnColumn ShallowCopy(string newName = null)
        {
            // MemberwiseClone copies every field; the name is replaced only when newName is given.
            var ret = (TableIndexOnColumn) MemberwiseClone();
            if (newName != null)
            {
                ret.Name = newName;
            }
            return ret;
        }
    }
}
