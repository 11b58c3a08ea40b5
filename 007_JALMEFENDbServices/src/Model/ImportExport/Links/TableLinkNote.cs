using System;

namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	/// <summary>
	/// A link providing a foreign key for a Note DAC based on nested XML rows of a master DAC providing NoteID
	/// </summary>
	public class TableLinkNote : TableLinkRowExtension
	{
		public const string Note = "Note";

			/// <summary>
			/// The single pair maps the given master column to the "NoteID" column of the Note
			/// table.
			/// </summary>
			public TableLinkNote(string mainTable, string column) : base(mainTable, Note)
			{
				Columns.Add(Tuple.Create(column, "NoteID"));
			}

			/// <summary>
			/// Note ids go through the note-specific reference instead of a plain identity
			/// reference.
			/// </summary>
			protected override void LinkColumnToParent(int ixRefd, object[] parentRow, int ixThis, object[] row)
			{
				LinkNoteIdColumnToParent(ixRefd, parentRow, ixThis, row);
			}	
		}
}
