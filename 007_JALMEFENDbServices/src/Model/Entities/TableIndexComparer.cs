/*
 * Equality for TableIndex defers to EntitiesComparer.compareIndices after reference and null
 * short-cuts. The hash folds five flags, then each column name in order, multiplying by 397 at
 * each step.
 */
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Model.Entities
{
    public class TableIndexComparer : IEqualityComparer<TableIndex>
    {
        public bool Equals(TableIndex x, TableIndex y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (ReferenceEquals(x, null))
                return false;
            if (ReferenceEquals(y, null))
                return false;

            return EntitiesComparer.compareIndices(x, y) == EntitiesComparer.Result.Equals;
        }

        public int GetHashCode(TableIndex obj)
        {
            var hashCode = obj.IsUnique.GetHashCode();
            hashCode = (hashCode * 397) ^ obj.IsPrimaryKey.GetHashCode();
            hashCode = (hashCode * 397) ^ obj.IsFullText.GetHashCode();
            hashCode = (hashCode * 397) ^ obj.IsClustered.GetHashCode();
            hashCode = (hashCode * 397) ^ obj.IsUniqueConstraint.GetHashCode();

            // Without columns, the hash comes from the flags alone.
            if (obj.Columns == null)
            {
                return hashCode;
            }

            foreach (var column in obj.Columns)
            {
                // Names hash case-sensitively and in order, so indices that compareIndices calls
                // equal need the same names in the same order to land together in a set.
                hashCode = (hashCode * 397) ^ column.Name.GetHashCode();
            }

            return hashCode;
        }
    }
}
