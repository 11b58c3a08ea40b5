/*
 * Base for table entities: a name only subclasses may set, a status, and a case-insensitive "Usr"
 * prefix test.
 */
using System;

namespace JALMEFEN.DbServices.Model.Entities
{
    public abstract class TableEntityBase
    {
        public string Name { get; protected set; }
        public TableEntityStatus Status;

        public bool isUserObject()
        {
            return Name.StartsWith("Usr", StringComparison.OrdinalIgnoreCase);
        }
    }
}
