using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// A link providing constraint for the parent table row attaching the specific extension nested row system-wide.
	/// Processor instance generates and stores UIDs for extension tables - machine-wise assured unique. It is implicitly for all UploadFile* tables
	/// 
	/// Description and columns "UploadFile" - "@UploadFileRevisionID -> UploadFileRevision.FileRevisionID, @UploadFileID->UploadFileRevision.FileID"
	/// 
	/// If parent has more than one revision of the file, then nested table contains multiple rows sharing each common FileID and no information about the particular revision is associated.
	/// The databaser takes care of @UploadFileRevisionID value to be equal to the most recent revision on apply.
	/// </summary>
	public class TableLinkRowExtension : TableLinkBase
	{
		public TableLinkRowExtension(string mainTable, string extensionTable, IEnumerable<Tuple<string, string>> columns = null)
			: base(mainTable, extensionTable) {
			if (columns != null)
				Columns.AddRange(columns);
		}

		public override bool CanBeNested(LinkDirection direction) {
			return direction == LinkDirection.SourceToTarget;
		}

		public override bool CanPreventNestingOf(TableLinkBase otherLink, LinkDirection direction) {
			return false;
		}

		public override bool CanFollowLink(LinkDirection direction, TraversingTask purpose) {
			switch (purpose) {
				case TraversingTask.ExistingDataCollection:
					return direction == LinkDirection.SourceToTarget;
				case TraversingTask.OrderTopological:
					// Topological ordering walks this link from the extension back to the main
					// table.
					return direction == LinkDirection.TargetToSource; // optimization
				case TraversingTask.CompareAgainstXmlInMemory:
					return direction == LinkDirection.SourceToTarget;
				case TraversingTask.DesicionMakerPass:
					return direction == LinkDirection.SourceToTarget;
				default:
					return false;
			}
		}

		/// <summary>
		/// The parent value is replaced once with a reference object, and later child rows share
		/// that same object, so all of them resolve to one key.
		/// </summary>
		protected override void LinkColumnToParent(int ixRefd, object[] parentRow, int ixThis, object[] row) {
			if (!(parentRow[ixRefd] is PxDataReference))
				parentRow[ixRefd] = new PxDataReferenceIdentity();
			row[ixThis] = parentRow[ixRefd];
		}

		/// <summary>
		/// The current parent value is kept in the reference only when
		/// DataUploader.PreserveMissingNoteIds is set; otherwise null is passed.
		/// </summary>
		protected static void LinkNoteIdColumnToParent(int ixRefd, object[] parentRow, int ixThis, object[] row) {
			if (!(parentRow[ixRefd] is PxDataReference))
				parentRow[ixRefd] = new PxDataReferenceNoteId(DataUploader.PreserveMissingNoteIds ? parentRow[ixRefd] : null);
			row[ixThis] = parentRow[ixRefd];
		}
	}

	public sealed class TableLinkRowKvExt : TableLinkRowExtension
	{
		public const string RecordID = "RecordID";

		public TableLinkRowKvExt(string mainTable)
			: base(mainTable, ValrirexDb.GetKvExtTableName(mainTable)) {
			Columns.Add(Tuple.Create("NoteID", RecordID));
		}

		/// <summary>
		/// Unlike the base, Item1 is read as the parent column and Item2 as the child column,
		/// matching the pair NoteID to RecordID.
		/// </summary>
		public override void LinkRowToParent(TableHeader th, object[] parentRow, TableHeader parentTable, object[] row) {
			foreach (var pair in Columns) {
				var ixRefd = parentTable.IndexOfColumn(pair.Item1);
				var ixThis = th.IndexOfColumn(pair.Item2);

				LinkColumnToParent(ixRefd, parentRow, ixThis, row);
			}
		}

		protected override void LinkColumnToParent(int ixRefd, object[] parentRow, int ixThis, object[] row) {
			LinkNoteIdColumnToParent(ixRefd, parentRow, ixThis, row);
		}
	}
}
