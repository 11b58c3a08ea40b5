/*
 * Holds one parsed pivot view's identity and flags and turns them into a case-insensitive
 * name/value dictionary keyed by PivotTablePreferences names. The constructor caches the id's
 * string form and replaces a null table name with an empty string. ToNameValueDictionary always
 * writes the view record id and adds other entries only when they carry a value.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.Common;

namespace JALMEFEN.Olap.PivotTablesMigrationToNewUI
{
	/// <summary>
	/// Contains info about a view belonging to a template that is being migrated to new UI.
	/// </summary>
	[PXInternalUseOnly]
	public class ParsedPivotViewInfo
	{
		public ParsedPivotViewInfo(
			Guid pivotViewId, GridViewType? viewType, int? pivotTableId, Guid? pivotTableNoteId,
			string pivotTableName, bool? isDefault, bool? isShared, bool? isFavorite)
		{
			PivotViewId = pivotViewId;
			// The string form is cached once so each dictionary built later reuses the same text.
			PivotViewIdStr = pivotViewId.ToString();
			ViewType = viewType;
			PivotTableId = pivotTableId;
			PivotTableNoteId = pivotTableNoteId;
			PivotTableName = pivotTableName ?? string.Empty;
			IsDefault = isDefault;
			IsShared = isShared;
			IsFavorite = isFavorite;
		}

		public Guid PivotViewId { get; }

		public string PivotViewIdStr { get; }

		public GridViewType? ViewType { get; }

		public int? PivotTableId { get; }

		public Guid? PivotTableNoteId { get; }

		public string PivotTableName { get; }

		public bool? IsDefault { get; }

		public bool? IsShared { get; }

		public bool? IsFavorite { get; }

		public Dictionary<string, object> ToNameValueDictionary()
		{
			// A null or unlisted view type maps to null, which leaves the presentation-type key
			// out.
			string gridPresentationType = ViewType switch
			{
				GridViewType.Table => PivotTablePreferences.Values.GridPresentationType_Table,
				GridViewType.PivotTable => PivotTablePreferences.Values.GridPresentationType_Pivot,
				_ => null,
			};

			var nameValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
			{
				[PivotTablePreferences.Names.ViewRecordId] = PivotViewIdStr,
			};

			if (gridPresentationType != null)
			{
				nameValues.Add(PivotTablePreferences.Names.GridPresentationType, gridPresentationType);
			}

			// Because the constructor turns null into an empty string, the name key is written
			// even when empty.
			if (PivotTableName != null)
				nameValues.Add(PivotTablePreferences.Names.PivotTableName, PivotTableName);

			// Flags are stored as boxed booleans, unlike the view and note ids, which are stored
			// as strings.
			if (IsShared.HasValue)
				nameValues.Add(PivotTablePreferences.Names.IsShared, IsShared);

			if (IsDefault.HasValue)
				nameValues.Add(PivotTablePreferences.Names.IsDefault, IsDefault);

			if (IsFavorite.HasValue)
				nameValues.Add(PivotTablePreferences.Names.IsFavorite, IsFavorite);

			if (PivotTableNoteId.HasValue)
				nameValues.Add(PivotTablePreferences.Names.PivotTableNoteId, PivotTableNoteId.ToString());

			return nameValues;
		}
	}
}
