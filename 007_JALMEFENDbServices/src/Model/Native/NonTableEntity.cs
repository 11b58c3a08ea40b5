/*
 * Describes database objects other than tables, namely functions, views, stored procedures and
 * triggers, by name, SQL dialect, kind and optional declaration text, created through static
 * factories or the Trigger constructor.
 */
using System;

namespace JALMEFEN.DbServices.Model.Native
{
    public class NonTableEntity
    {
        public readonly string Name;
        public string Declaration;
        public readonly SqlDialect Dialect;
        public readonly EntityType Type;

        /// <summary>
        /// Leaves every field at its default value, for use by derived types.
        /// </summary>
        protected NonTableEntity() { }

        protected NonTableEntity(EntityType type, string name, SqlDialect dialect, string declaration = null)
        {
            this.Name = name;
            this.Type = type;
            this.Dialect = dialect;
            // A null declaration leaves Declaration null; it is the only field that can be changed
            // after construction.
            if (declaration != null)
            {
                this.Declaration = declaration;
            }
        }

        public static NonTableEntity function(string name, SqlDialect dialect, string declaration = null)
            => new NonTableEntity(EntityType.Function, name, dialect, declaration);

        public static NonTableEntity view(string name, SqlDialect dialect, string declaration = null)
            => new NonTableEntity(EntityType.View, name, dialect, declaration);

        public static NonTableEntity storedProc(string name, SqlDialect dialect, string declaration = null)
            => new NonTableEntity(EntityType.StoredProcedure, name, dialect, declaration);
    }

    // General information about a trigger
    public class Trigger : NonTableEntity
    {
        public readonly string RelatedTable;
        /// <summary>
        /// Declared nullable, but the constructor always assigns it from a non-null action.
        /// </summary>
        public readonly TriggeringAction? TriggeredBy;

        public Trigger(string name, SqlDialect dialect, TriggeringAction action, string relatedTable, string declaration = null) : base(EntityType.Trigger, name, dialect, declaration)
        {
            if (relatedTable != null)
            {
                this.RelatedTable = relatedTable;
            }
            this.TriggeredBy = action;
        }

        /// <summary>
        /// Formats the name and related table in backticks, followed by the triggering action.
        /// </summary>
        public override string ToString()
            => $"Trigger `{Name}` on `{RelatedTable}` for {TriggeredBy}";
    }
}
