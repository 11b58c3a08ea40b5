using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Points.MsSql.NativeMetadata
{
	/// <summary>
	/// Reads back the foreign keys that MsSqlScripter implements as triggers on the referenced
	/// table. Such a trigger is named {ref}_{col}__{parent}_{col}_{scenario} and its body ends with
	/// <code>
	///   if exists(select * from deleted d
	///     ...
	///     inner join dbo.[parent] t on t.[CompanyID] = d.[CompanyID] and t.[Col] = d.[RefCol] and t.[DeletedDatabaseRecord] = 0)
	///   raiserror('''parent'' exists for this ''ref''.', 16, 1)
	/// </code>
	/// </summary>
	public static class FkTriggerParser
	{
		private const string ExistsPart = "if exists(select * from deleted d";
		private const string ParentPart = "inner join dbo.[";
		private const string ParentEndPart = "] t on ";
		private const string RaiserrorPart = "raiserror('''";
		private const string MessagePart = "'' exists for this ''";
		private const string InsertedPart = "inner join inserted i on ";
		private const string MatrixPart = "dbo.pp_GetMatrix(";
		private const string ParentColumnPart = "t.[";
		private const string ReferredColumnPart = "= d.[";
		private const string MatrixColumnPart = "= m.[";
		private const string CompanyID = "CompanyID";

		/// <summary>
		/// A trigger counts as an FK trigger when its body holds the EXISTS check, the join to the
		/// parent table and the error raised for an existing child row.
		/// </summary>
		public static bool IsFkTrigger(Trigger trigger)
		{
			string body = trigger.Declaration;
			if (string.IsNullOrEmpty(body))
				return false;
			int idxExists = body.IndexOfCi(ExistsPart);
			int idxRaiserror = idxExists < 0 ? -1 : body.IndexOfCi(RaiserrorPart, idxExists);
			return idxRaiserror > 0 && body.IndexOfCi(ParentPart, idxExists) > 0 && body.IndexOfCi(MessagePart, idxRaiserror) > 0;
		}

		/// <summary>
		/// The table in the join "inner join dbo.[parent] t on".
		/// </summary>
		public static string GetParentTable(Trigger trigger)
		{
			string body = trigger.Declaration;
			int start = body.IndexOfCi(ParentPart, body.IndexOfCi(ExistsPart)) + ParentPart.Length;
			int end = body.IndexOf(ParentEndPart, start, StringComparison.OrdinalIgnoreCase);
			if (end <= start)
				throw new InvalidOperationException("Trigger parse failed, table not found");
			return body.Substring(start, end - start);
		}

		/// <summary>
		/// Builds the key from the join conditions and works out its implementation. The scenario
		/// number at the end of the trigger name is the implementation, except that the parent-only
		/// flags were written as 0; those are derived from the body and from the parent's columns,
		/// the way TableForeignKey.getImplementationOn derives them. Any error is rethrown with the
		/// trigger and table names.
		/// </summary>
		public static TableForeignKey Parse(Trigger trigger, string fkName, Func<string, List<TableColumn>> getColumns)
		{
			string parentTable = GetParentTable(trigger);
			TableForeignKey fk = new TableForeignKey(fkName, trigger.Name) { ParentTable = parentTable, ReferencedTable = trigger.RelatedTable };
			try
			{
				string body = trigger.Declaration;
				int start = body.IndexOf(ParentEndPart, body.IndexOfCi(ParentPart, body.IndexOfCi(ExistsPart)), StringComparison.OrdinalIgnoreCase) + ParentEndPart.Length;
				int end = body.IndexOfCi(RaiserrorPart, start);
				// The conditions end with the parenthesis that closes "if exists(".
				string conditionsText = body.Substring(start, end - start).TrimEnd();
				if (conditionsText.EndsWith(")"))
					conditionsText = conditionsText.Substring(0, conditionsText.Length - 1);

				bool hasCompanyCondition = false;
				bool hasDeletedCondition = false;
				foreach (string condition in conditionsText.Split(new[] { " and ", " AND " }, StringSplitOptions.RemoveEmptyEntries))
				{
					string parentColumn = bracketedNameAfter(condition, ParentColumnPart);
					if (parentColumn.Equals("DeletedDatabaseRecord", StringComparison.OrdinalIgnoreCase) ||
						parentColumn.Equals("UsrDeletedDatabaseRecord", StringComparison.OrdinalIgnoreCase))
					{
						hasDeletedCondition = true;
						continue;
					}
					// "t.[CompanyID] = d.[CompanyID]" or "= m.[CompanyID]" joins by company; the
					// scripter leaves CompanyID out of the other conditions.
					if (parentColumn.Equals(CompanyID, StringComparison.OrdinalIgnoreCase))
					{
						hasCompanyCondition = true;
						continue;
					}
					string referredColumn = condition.IndexOf(ReferredColumnPart, StringComparison.Ordinal) >= 0
						? bracketedNameAfter(condition, ReferredColumnPart)
						: bracketedNameAfter(condition, MatrixColumnPart);
					fk.Columns.Add(Tuple.Create(parentColumn, referredColumn));
				}
				if (hasCompanyCondition)
					fk.Columns.Insert(0, Tuple.Create(CompanyID, CompanyID));

				List<TableColumn> parentColumns = getColumns(parentTable) ?? new List<TableColumn>();
				TableForeignKey.Implementation implementation;
				if (!tryGetScenario(trigger.Name, out implementation))
				{
					if (body.IndexOfCi(InsertedPart) >= 0)
						implementation |= TableForeignKey.Implementation.ReferredHasDeletedColumn;
					if (body.IndexOfCi(MatrixPart) >= 0)
						implementation |= TableForeignKey.Implementation.ReferredHasCompanyMask;
				}
				if (implementation == TableForeignKey.Implementation.None)
				{
					if (parentColumns.Any(c => c.Name.Equals("CompanyMask", StringComparison.OrdinalIgnoreCase)))
						implementation |= TableForeignKey.Implementation.ParentHasCompanyMask;
					if (hasDeletedCondition)
						implementation |= TableForeignKey.Implementation.ParentHasDeletedColumn;
				}
				fk.implementation = implementation;

				// The trigger is recreated when the parent gained a DeletedDatabaseRecord column
				// that the trigger does not check yet.
				fk.CreateShouldBeForced = !hasDeletedCondition && parentColumns.Any(c => c.Name == "DeletedDatabaseRecord");
				return fk;
			}
			catch (Exception e)
			{
				throw new Exception($"Parsing trigger {fk.backingTriggerName} in table {fk.ParentTable} caused an error: {e.Message}", e);
			}
		}

		/// <summary>
		/// The scenario is the number after the last underscore of a name that has the "__"
		/// separator of the scripter's naming.
		/// </summary>
		private static bool tryGetScenario(string triggerName, out TableForeignKey.Implementation implementation)
		{
			implementation = TableForeignKey.Implementation.None;
			int idx = triggerName.LastIndexOf('_');
			if (idx < 0 || triggerName.IndexOf("__", StringComparison.Ordinal) < 0 || !int.TryParse(triggerName.Substring(idx + 1), out int scenario))
				return false;
			implementation = (TableForeignKey.Implementation)scenario;
			return true;
		}

		/// <summary>
		/// The name between the '[' that ends the prefix and the next ']'.
		/// </summary>
		private static string bracketedNameAfter(string text, string prefix)
		{
			int start = text.IndexOf(prefix, StringComparison.Ordinal);
			if (start < 0)
				throw new InvalidOperationException($"'{prefix}' not found in condition '{text}'");
			start += prefix.Length;
			int end = text.IndexOf(']', start);
			if (end < 0)
				throw new InvalidOperationException($"Column name not closed in condition '{text}'");
			return text.Substring(start, end - start);
		}
	}
}
