/*
 * Names a table partition; equality needs the same runtime type and an equal Name, and the hash is
 * the Name's hash, or 0 when Name is null.
 */
using System;

namespace JALMEFEN.DbServices.Model.Entities
{
    public class TablePartition : TableEntityBase
    {
        public TablePartition(string name)
        {
            Name = name;
        }
    
        public override bool Equals(object obj) {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == this.GetType() && Equals((TablePartition) obj);
        }

        protected bool Equals(TablePartition other) {
            // Case-sensitive ordinal match on Name.
            return this.Name.Equals(other.Name);
        }

        public override int GetHashCode()
        {
            if (this.Name == null)
                return 0;
            return this.Name.GetHashCode();
        }

        public override string ToString() {
            return $"Partition {Name}";
        }
    }
}
