namespace JALMEFEN.DbServices.QueryObjectModel
{
    using System;
    using JALMEFEN.DbServices.Model.Schema;
    using JALMEFEN.DbServices.Points.DbmsBase;
    using JALMEFEN.DbServices.Scripting;

    public class YaqlSchemaTable : YaqlTable
    {
        //Fields: name and alias
        public string Name { get; protected set; }

        public string Alias { get; protected set; }

        public YaqlSchemaTable(string name, string alias = null)
        {
            this.Name = name;
            this.Alias = alias;
        }

        public static implicit operator YaqlSchemaTable(string name) => new YaqlSchemaTable(name);

        public virtual string ToSql(CommandScripter sql, SqlGenerationOptions options = null)
        {
            // A blank alias, or options asking to ignore aliases, renders the bare quoted name.
            if (!string.IsNullOrWhiteSpace(this.Alias) && (options == null || !options.IgnoreAlias))
            {
                return $"{sql.quoteTable(this.Name)} {sql.quoteColumn(this.Alias)}";
            }
            return sql.quoteTable(this.Name);
        }

        /// <summary>
        /// Backtick quoting here is used only for display, whatever the target server.
        /// </summary>
        public override string ToString()
        {
            if (this.Alias != null)
            {
                return $"`{this.Name}` `{this.Alias}`";
            }
            return $"`{this.Name}`";
        }

        //Replaces the name of the table with the one in the given schema 
        public void ValidateTableName(IDataSchema schema, bool isMainTableOfInsert = false)
        {
            // Throws when the schema has no such table. If the name already matches exactly,
            // nothing changes.
            var foundTable = schema.GetTable(this.Name);
            if (foundTable == null)
                throw new ArgumentOutOfRangeException(this.Name, "No table found with the supplied name");

            // Here the schema name differs from the written name, for example by case. The written
            // name is kept as an alias so references to it still resolve, except for the main
            // table of an insert.
            if (foundTable.Name.Equals(this.Name, StringComparison.Ordinal)) return;

            //If no alias was explicitly given, set an alias to the exact name from the query
            if (this.Alias == null && !isMainTableOfInsert)
                this.Alias = this.Name;

            //This is the name that gets used in YaqlSchemaTable.ToSql()
            this.Name = foundTable.Name;
        }

        public void EnsureScalarTypes(IDataSchema schema, DbmsPlatform pointPlatform)
        {
        }
    }
}
