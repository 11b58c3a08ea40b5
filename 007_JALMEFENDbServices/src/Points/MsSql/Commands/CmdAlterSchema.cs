using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Native;

using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	/// <summary>
	/// Moves one object (table, view, procedure, function) from its schema into another.
	/// </summary>
	public class CmdAlterSchema : CommandDbSpecific<MsSqlScripter>
	{
		public readonly string Name;
		public readonly string Schema;
		public readonly string NewSchema;

		public CmdAlterSchema(string name, string schema, string newSchema)
		{
			Name = name;
			Schema = schema;
			NewSchema = newSchema;
		}

		/// <summary>
		/// Always emits one statement, and only for SQL Server.
		/// </summary>
		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			// Schema and name are quoted separately, so the dot stays outside the quotes.
			yield return string.Format("ALTER SCHEMA {0} TRANSFER {1}.{2}", sql.quoteColumn(NewSchema), sql.quoteColumn(Schema), sql.quoteColumn(Name));
		}

		public override CommandType CommandType { get { return CommandType.Database | CommandType.Special; } }
		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }

		public override string ToString()
		{
			// For messages only: the brackets are fixed text and this string is never run.
			return string.Format("Transfer [{0}].[{1}] to schema [{2}]", Schema, Name, NewSchema);
		}
	}
}
