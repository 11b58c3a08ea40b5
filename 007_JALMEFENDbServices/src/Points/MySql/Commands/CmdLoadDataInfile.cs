/*
 * Builds one MySQL LOAD DATA INFILE statement that imports a delimited file into the columns of a
 * given table. When serverIsLocal is false the LOCAL keyword is added. Fields are split by
 * Separator, enclosed in single quotes and escaped with backslashes. The column list follows
 * table.Columns, optionally leaving out Timestamp columns.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MySql.Commands
{
	public class CmdLoadDataInfile : CommandDbSpecific<MySqlScripter>
	{
		public override CommandType CommandType => CommandType.Create | CommandType.Data | CommandType.Special;

        /// <summary>
        /// File path placed in the statement as a quoted literal. With LOCAL, MySQL reads it from
        /// the client host, otherwise from the server.
        /// </summary>
        public string fileName;
		public bool serverIsLocal;
		public TableHeader table;
		/// <summary>
		/// Character set name, quoted as a literal in the CHARACTER SET clause. It defaults to
		/// utf-8.
		/// </summary>
		public string Encoding = "utf-8";
		/// <summary>
		/// Field separator, a single comma by default.
		/// </summary>
		public string Separator = new string(',', 1);
        /// <summary>
        /// When true, columns of SqlDbType.Timestamp are left out of the column list, so the file
        /// must not contain values for them.
        /// </summary>
        public bool SkipTimestamp;

		protected override IEnumerable<string> getSpecificSql(MySqlScripter sql)
		{
			var res = new StringBuilder("LOAD DATA ");
			if (!serverIsLocal)
			{
				res.AppendFormat("LOCAL ");
			}
			res.AppendFormat("INFILE {0} INTO TABLE {1} ", sql.quoteLiteral(fileName), sql.quoteTable(table.Name));
			res.AppendFormat("CHARACTER SET {0} ", sql.quoteLiteral(Encoding));
			// The format arguments yield ENCLOSED BY '\'' ESCAPED BY '\\', meaning a single-quote
			// enclosure and a backslash escape character.
			res.AppendFormat("FIELDS TERMINATED BY {0} ENCLOSED BY '\\{1}' ESCAPED BY '\\{2}' ", sql.quoteLiteral(Separator), '\'','\\');
			res.Append("(");
			// The column order here must match the field order in the file.
			res.AppendJoinedByComma(table.Columns.Where(col => !SkipTimestamp || col.Type != System.Data.SqlDbType.Timestamp), (TableColumn c) => sql.quoteColumn(c.Name));
			res.Append(")");
			yield return res.ToString();
		}

		public override SqlDialect dialect => SqlDialect.MySql;
	}
}
