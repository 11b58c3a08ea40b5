using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using System;
using System.Linq;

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
	internal class TableLinkLastRevision : TableLinkRowExtension
	{
		public const string UploadFileRevision = "UploadFileRevision";

		private int iLastRevision = -1, iFileID = -1;

		/// <summary>
		/// The indexes come from source column names: "LastRevisionID" or "FileRevisionID" for the
		/// revision and "FileID" for the file. If one is missing its index stays -1 and
		/// LinkRowToParent fails on the array access.
		/// </summary>
		public TableLinkLastRevision(string mainTable, string extensionTable, IEnumerable<Tuple<string, string>> columns)
			: base(mainTable, extensionTable, columns) {
			int i = 0;
			foreach (var c in columns) {
				if (c.Item1.Equals("LastRevisionID", StringComparison.OrdinalIgnoreCase)
					|| c.Item1.Equals("FileRevisionID", StringComparison.OrdinalIgnoreCase)) {
					iLastRevision = i;
				}

				if (c.Item1.Equals("FileID", StringComparison.OrdinalIgnoreCase)) {
					iFileID = i;
				}

				i++;
			}
		}

		/// <summary>
		/// The file id is copied to the child first, because the revision reference is built from
		/// that Guid. An existing PxDataReference in the parent is reused so every child shares one
		/// reference object; the child value must be a Guid or the cast throws.
		/// </summary>
		public override void LinkRowToParent(TableHeader th, object[] parentRow, TableHeader parentTable, object[] row) {
			int[] thisIndexes = Columns.Select(c => th.IndexOfColumn(c.Item2)).ToArray();
			int[] parentIndexes = Columns.Select(c => parentTable.IndexOfColumn(c.Item1)).ToArray();
			row[thisIndexes[iFileID]] = parentRow[parentIndexes[iFileID]];
			if (!(parentRow[parentIndexes[iLastRevision]] is PxDataReference))
				parentRow[parentIndexes[iLastRevision]] = new PXDataReferenceLastUploadRevision((Guid)row[thisIndexes[iFileID]], Columns[iLastRevision].Item2, Columns[iFileID].Item2);

			row[thisIndexes[iLastRevision]] = parentRow[parentIndexes[iLastRevision]];
		}
	}
}
