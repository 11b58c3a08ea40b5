/*
 * Describes creating a table, possibly temporary, from a name, columns, indices and a defaults
 * scripting method. The scripter receives the command with the DBMS version, and temporary tables
 * ask for a session.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdTableCreate : CommandBase {
		private readonly Version _dbmsVersion;
		public readonly string Name;
		public bool IsTemporary;
		public readonly List<TableColumn> Columns = new List<TableColumn>();
		/// <summary>
		/// Starts as a set whose comparer drops indices it considers equal.
		/// </summary>
		public readonly ICollection<TableIndex> Indices = new HashSet<TableIndex> (new TableIndexComparer());
		public DefaultScriptingMethod DefaultsCreation;

		public CmdTableCreate(string tableName, Version dbmsVersion) {
			this.Name = tableName;
			this._dbmsVersion = dbmsVersion;
		}

		/// <summary>
		/// Replaces the starting collections with the table header's own column list and index
		/// collection, so the comparer-based set is not used.
		/// </summary>
		public CmdTableCreate(TableHeader table, Version dbmsVersion) : this(table.Name, dbmsVersion) {	
			this.Columns = table.Columns;
			this.Indices = table.Indices;
		}


		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this, _dbmsVersion);
		}

        public override CommandType CommandType { get { return CommandType.Create | CommandType.Table ; } }

        public override string ToString() {
            return "CREATE TABLE " + Name;
        }

        /// <summary>
        /// A temporary table is tied to its session, so creation and later use must share one.
        /// </summary>
        public override bool requiresSession() {
            return IsTemporary;
        }

		public override string AffectedTable { get { return Name; } }

		public string GetTableName(CommandScripter adapter)
		{
			return adapter.GetTableName(this);
		}
	}

}
