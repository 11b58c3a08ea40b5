/*
 * Holds one database object's name, schema, type code and dbo counterpart flag, and prints it as a
 * readable type with bracketed name.
 */
using System;

namespace JALMEFEN.DbServices.Model.DbReports
{
    public class ObjectInDifferentSchema
    {
        public string Name;
        public string Schema;
        public bool CounterPartExistsInDbo;
        public string Type;
        public override string ToString()
        {
            // Codes carry a trailing space to match; any other code prints unchanged before the
            // name.
            var type = Type == "V " ? "view" 
                : Type == "P " ? "stored procedure"
                : Type == "U " ? "table"
                : Type;
            return $"{type} [{Name}]";
        }
    }
}
