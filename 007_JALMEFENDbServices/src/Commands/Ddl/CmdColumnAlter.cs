/*
 * Describes a column alteration for the scripter and adds recovery for failed attempts. On certain
 * failures it re-reads the column from the live schema and treats the alteration as already done
 * when the schema shows it took effect.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Collections.Generic;
using System.Threading;

namespace JALMEFEN.DbServices.Commands.Ddl
{
    public class CmdColumnAlter : CommandBase {
		public string TableName ;
		public string ColumnName ;
		public TableColumn definition ;
		public int MaxCompanyId;

        public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null) {
			return adapter.Script(this);
        }

        public override CommandType CommandType { get { return CommandType.Update | CommandType.Column ; } }

		public override int TimeOutRequested => 600; // 10 mins: for Mssql, it may be slower with a higher fill factor (95) in a table with 255 active companies, extra 5mins should suffice

		public override string ToString() {
            return string.Format("ALTER COLUMN `{0}` in `{1}` set {2}", ColumnName ?? definition.Name, TableName, definition);
        }

        public override string AffectedTable { get { return TableName ; } }

		/// <summary>
		/// Receives the attempt number; the returned action decides whether the runner moves on or
		/// falls back to the base handling.
		/// </summary>
		internal override ActionOnException whatToDoOnFalseTimeout(PointDbmsBase point, ref int? lastExecResult, int iAttempt) {
			// Covers NoteID/RefID columns whose target name starts with "old". After a short wait
			// the column is looked up under the new name. If it is found before the third attempt,
			// the step is skipped: a rename from CustomerNoteID to oldCustomerNoteID found on
			// attempt 1 skips, while attempt 3 returns the base action.
			if (ColumnName.EndsWith("NoteID") || ColumnName.EndsWith("RefID")) {
				if (definition.Name.StartsWith("old")) {
					Thread.Sleep(500);
					var afterAlter = point.SchemaReader.ReadSingleColumn(TableName, definition.Name);
					if (afterAlter == null || iAttempt >= 3)
						return base.whatToDoOnFalseTimeout(point, ref lastExecResult, iAttempt); // keep returning original error
					return ActionOnException.SkipToNextQuery;
				}
			}

			// For this one table and column, a re-read whose type already matches the target type
			// counts as success.
			if (ColumnName.Equals("Comment", System.StringComparison.OrdinalIgnoreCase) && TableName.Equals("UploadFileRevision", System.StringComparison.OrdinalIgnoreCase)) {
				Thread.Sleep(500);
				if (point.SchemaReader.ReadSingleColumn(TableName, definition.Name).Type == definition.Type) {
					return ActionOnException.SkipToNextQuery;
				}
			}

			return base.whatToDoOnFalseTimeout(point, ref lastExecResult, iAttempt);
		}
    }

}
