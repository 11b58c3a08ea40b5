/*
 * Builds one TransferTableTask per destination company that copies rows from a source table
 * adapter into the same-named table of a DBMS point. Each task is given a column-mapping
 * transform, a transform that fills company id and mask for that company, and a NoteId transform,
 * plus a trigger whose callback runs an update writing CompanyMask through
 * YaqlCompanyMask.@set(cid, 0). Tables named in DitaTables get extra transforms that supply date
 * and GUID values, and UploadFile also gets a ShortName derived from Name. Tasks are produced
 * lazily as the sequence is enumerated.
 */
using JALMEFEN.BulkInsert.DataTransfer.RowTransforms;
using JALMEFEN.BulkInsert.Provider;
using JALMEFEN.BulkInsert.Provider.RowTransforms;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.ValrirexDb;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.FileSystem;
using JALMEFEN.DbServices.QueryObjectModel;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace JALMEFEN.BulkInsert.DataTransfer
{
	public static class PredefinedTransforms
	{
		/// <summary>
		/// Uses the default case-sensitive string comparer, so table names must match exactly.
		/// </summary>
		public static readonly HashSet<string> DitaTables = new HashSet<string> { "UploadFile", "UploadFileRevision", "WikiPage", "WikiPageLanguage", "WikiRevision" };

		/// <summary>
		/// This is an iterator, so the destination table is opened only on enumeration; if it has
		/// no header, the sequence is empty. All yielded tasks share the same source and
		/// destination adapters.
		/// </summary>
		public static IEnumerable<TransferTableTask> importFromAdb(ITableAdapter srcTable, PointDbmsBase dbDest, List<Tuple<int, List<int>>> destCompaniesWithParents, int maxCompanyId, IExecutionObserver usedObserver = null, bool importCustomData = false)
		{
			var dest = dbDest.GetTable(srcTable.TableName, FileMode.Open);
			if (dest.Header == null)
				yield break;
			TableHeader th = dest.Header.GetL2Clone(null);
			//determine if table contains Dita columns
			bool isDitaTable = DitaTables.Contains(srcTable.TableName);

			// A file source with no header of its own is given th, which is the destination layout
			// minus user-object columns; the same trimmed th is later passed to
			// ColumnsMatchByName.
			if (srcTable.Header == null && srcTable is FileTableAdapter)
			{
				th.Columns.RemoveAll(c=>c.isUserObject());
				((FileTableAdapter)srcTable).ImposedHeader = th;
			}

			foreach (var companyWithParents in destCompaniesWithParents)
			{
				int cid = companyWithParents.Item1;
				// cid is declared inside the loop, so each task's transform and trigger lambda
				// capture their own company id.
				var fillTransform = new Provider.RowTransforms.FillCidMaskTransform(maxCompanyId, cid);
				var triggerAfterCommit = new TransferTriggerOnZeroMask((row, condition) =>
				{
					CmdUpdate cmdUpdate = new CmdUpdate((YaqlSchemaTable)dest.TableName)
					{
						AssignValues =
						{
							{"CompanyMask", YaqlCompanyMask.@set(cid, 0)}
						},
						Condition = condition
					};
					ExecutionContext cmdExecutionContext = new ExecutionContext(usedObserver);
					cmdExecutionContext.SqlOptions.ensureRequiredDictionary();
					// Each row value is stored in RequiredValues under its index as a string key,
					// e.g. row[2] under "2".
					for (int j = 0; j < row.Length; j++)
					{
						((Dictionary<string, object>)cmdExecutionContext.SqlOptions.RequiredValues)[j.ToString()] = row[j];
					}
					dbDest.executeSingleCommand(cmdUpdate, cmdExecutionContext, false);
				}, th.GetPrimaryKey(), companyWithParents.Item2);
				TransferTableTask task = new TransferTableTask
				{
					Destination = dest,
					Source = srcTable,
					MayLockDestination = true,
				};
				// The common transforms are added first and any Dita transforms are appended after
				// them.
				task.Transforms.Add(new ColumnsMatchByName(importCustomData, th));
				task.Transforms.Add(fillTransform);
				task.Transforms.Add(new NotNullNoteIdTransform());
				task.Triggers.Add(triggerAfterCommit);
				if (isDitaTable)
					task.Transforms.Add(getDitaTransform());
				// Only UploadFile, by exact name, gets the ShortName transform, in addition to the
				// general Dita one.
				if (srcTable.TableName == "UploadFile")
					task.Transforms.Add(getSpecialDitaTransform(srcTable));
				yield return task;

			}
		}

		/// <summary>
		/// Each tuple gives a column name, a function producing a value, and the ValrirexDb default
		/// for that column. DateTime.Now and Guid.NewGuid run on each call of the function, not
		/// once per task.
		/// </summary>
		private static IRowTransform getDitaTransform()
		{
			return new ReassignDitaColumns(new List<Tuple<string, Func<object[], object>, object>>
																 {
																	 Tuple.Create<string, Func<object[], object>, object>("CreatedDateTime", _ => DateTime.Now, ValrirexDb.DefaultDitaDateTime),
																	 Tuple.Create<string, Func<object[], object>, object>("LastModifiedDateTime", _ => DateTime.Now, ValrirexDb.DefaultDitaDateTime),
																	 Tuple.Create<string, Func<object[], object>, object>("LastPublishedDateTime", _ => DateTime.Now, ValrirexDb.DefaultDitaDateTime),
																	 Tuple.Create<string, Func<object[], object>, object>("ApprovalDateTime", _ => DateTime.Now, ValrirexDb.DefaultDitaDateTime),
																	 Tuple.Create<string, Func<object[], object>, object>("NoteID", _ => Guid.NewGuid(), ValrirexDb.DeafultDitaGuid),
																 });
		}

		private static IRowTransform getSpecialDitaTransform(ITableAdapter srcTable)
		{
			return new ReassignDitaColumns(new List<Tuple<string, Func<object[], object>, object>>
																 {
																	 Tuple.Create<string, Func<object[], object>, object>("ShortName", row=>
																	 {
																		 // The Name column is looked up in srcTable.Header
																		 // each time the function runs; if there is no Name
																		 // column, ShortName becomes an empty string.
																		 int ixOfNameColumn = TableHeader.IndexOfColumn(srcTable.Header.Columns, "Name");
																		 if(ixOfNameColumn >= 0)
																		 {
																			 return JALMEFEN.Common.Str.GetShortName((string)row[ixOfNameColumn]);
																		 }
																		 return string.Empty;
																	 }, string.Empty),
																 });
		}
	}
}
