/*
 * Turns an in-memory row set into an inline derived table. The first row becomes a SELECT whose
 * constants carry the column names as aliases, and each further row is appended with UNION ALL,
 * which takes its column names from the first. The result is parenthesized and aliased with the
 * data set's name.
 */
using System;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using static JALMEFEN.DbServices.Scripting.DbmsPlatform;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// Represents a generated one-time-use table, built from the given data set
	/// </summary>
	public class YaqlTableOfDataRows: YaqlTable
	{
		public readonly PxDataRows data;

		public YaqlTableOfDataRows(PxDataRows rows)
		{
			data = rows;
			Alias = data.Name;
		}

		public string ToSql(CommandScripter sql, SqlGenerationOptions options = null)
		{
			// With no rows this returns a marker text rather than SQL.
			if (!data.Rows.Any())
				return "== NO ROWS IN TABLE " + data.Name + " ==";
			StringBuilder sb = new StringBuilder("( SELECT ");
			var thisRow = data.Rows.First();
			int colCount = data.Columns.Count;
			// Both lambdas capture thisRow, so the loop reassigns it before each row's columns are
			// rendered.
			Func<int, string> columnProducer = colIndex => ((YaqlArgument)Yaql.constant(thisRow[colIndex], data.Columns[colIndex].Type)).ToSql(sql, options) + " as " + sql.quoteColumn(data.Columns[colIndex].Name);
			sb.AppendJoinedByComma(Enumerable.Range(0, colCount), columnProducer);
			sb.AppendLine();
			foreach (var row in data.Rows.Skip(1))
			{
				thisRow = row;
				sb.Append("UNION ALL SELECT ");
				sb.AppendJoinedByComma(Enumerable.Range(0, colCount), colIndex => ((YaqlArgument)Yaql.constant(thisRow[colIndex], data.Columns[colIndex].Type)).ToSql(sql, options));
				sb.AppendLine();
			}

			sb.Append(")");
			if (!string.IsNullOrWhiteSpace(Alias))
				sb.Append(" ").Append(sql.quoteColumn(Alias));
			return sb.ToString();
		}

		public string Alias
		{
			get;
			set;
		}

		//YaqlTables manage their own existence
		public void ValidateTableName(IDataSchema schema, bool isMainTableOfInsert = false)
		{ }

		public void EnsureScalarTypes(IDataSchema schema, DbmsPlatform pointPlatform)
		{ }

	}
}
