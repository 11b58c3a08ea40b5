/*
 * Turns a screen-preferences JSON string into a collection of parsed pivot views. Subclasses
 * supply two steps: turning the whole string into a map keyed by view key, and turning one entry
 * into a property dictionary. The base class trims the input and treats blank input as having no
 * views. It parses each entry through ParseFromJson and the TryGet helpers, keeps only pivot-table
 * views, and removes exact duplicates. Any failure stops the loop and comes back as a
 * PivotMigrationException in the result, not as a thrown exception.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JALMEFEN.Common;

namespace JALMEFEN.Olap.PivotTablesMigrationToNewUI
{
	[PXInternalUseOnly]
	[PublicAPI]
	public abstract class PivotViewInfoParserBase
	{
		/// <summary>
		/// Returns a map from each view's key string to its property data. It may throw, because
		/// the caller catches and wraps any exception.
		/// </summary>
		protected abstract Dictionary<string, Dictionary<string, object?>?>? DeserializePivotViewsJsonStringFromPreferenceRecord(string preferencesJson);
		
		/// <summary>
		/// Called only for non-null data that is not already a Dictionary&lt;string, object?&gt;.
		/// </summary>
		protected abstract Dictionary<string, object?>? ParseViewInfoPropertiesFromJson(object pivotViewData);
		
		/// <summary>
		/// Nothing to parse gives an empty collection, not an error. The first bad entry aborts the
		/// whole call, so one malformed view means no views are returned.
		/// </summary>
		public ResultOrError<IReadOnlyCollection<ParsedPivotViewFrom25R2>> ParseScreenPreferencesIntoViewInfosByID(string? preferencesJson)
		{
			preferencesJson = preferencesJson?.Trim();
			
			// An empty JSON object string counts as no preferences, so deserialization is skipped.
			if (preferencesJson.IsNullOrEmpty() || preferencesJson == PivotTablePreferences.Values.EmptyJsonObject)
				return Array.Empty<ParsedPivotViewFrom25R2>();

			Dictionary<string, Dictionary<string, object?>?>? viewsByID;
			
			try
			{
				viewsByID = DeserializePivotViewsJsonStringFromPreferenceRecord(preferencesJson);
			}
			catch (Exception ex)
			{
				return new PivotMigrationException($"Failed to parse screen preferences JSON data \"{preferencesJson}\"", ex);
			}
			
			if (viewsByID.IsNullOrEmpty())
				return Array.Empty<ParsedPivotViewFrom25R2>();

			var result = new List<ParsedPivotViewFrom25R2>(viewsByID.Count);

			// An entry with a null value still goes to ParseFromJson, which reports it as an error
			// because its properties resolve to null.
			foreach (var (viewKeyInJsonMapStr, pivotViewJsonData) in viewsByID)
			{
				ResultOrError<ParsedPivotViewFrom25R2> parseResult;
				
				try
				{
					// ParseFromJson returns known problems as errors, and anything it throws is
					// caught here. Both paths end in the same wrapped message that names the view
					// key.
					parseResult = ParseFromJson(viewKeyInJsonMapStr, pivotViewJsonData);
				}
				catch (Exception ex)
				{
					return new PivotMigrationException($"Failed to parse grid view JSON data \"{pivotViewJsonData}\" for a view with view ID \"{viewKeyInJsonMapStr}\"", ex);
				}
				
				if (parseResult.IsError)
					return new PivotMigrationException($"Failed to parse grid view JSON data \"{pivotViewJsonData}\" for a view with view ID \"{viewKeyInJsonMapStr}\"",
						parseResult.Error);

				var pivotViewInfo = parseResult.Value;

				// Views whose ID equals default(Guid) are skipped rather than failing. So are
				// views whose type is Table, or unrecognised and therefore null.
				if (pivotViewInfo.PivotViewId != default && pivotViewInfo.ViewType == GridViewType.PivotTable)
				{
					// A kept pivot view must reference its pivot table, so a missing identifier is
					// an error, not a skip.
					if (!pivotViewInfo.PivotIdentifier.HasValue)
						return new PivotMigrationException($"Failed to parse a reference to the corresponding pivot table for a view with view ID \"{viewKeyInJsonMapStr}\"");
					
					result.Add(pivotViewInfo);	
				}
			}
			
			return DeduplicatePivotViewsByAllProperties(result);
		}

		/// <summary>
		/// Keeps the first view for each combination of pivot identifier, name, type, default flag
		/// and shared flag. PivotViewId and IsFavorite are not compared. For example, views A and B
		/// with the same five values but different IDs collapse to A alone, because GroupBy keeps
		/// groups in order of first occurrence.
		/// </summary>
		private static List<ParsedPivotViewFrom25R2> DeduplicatePivotViewsByAllProperties(
			List<ParsedPivotViewFrom25R2> pivotViewInfo25r2Duplicates)
		{
			int elementsCount = pivotViewInfo25r2Duplicates.Count;
			
			// A list of zero or one views is returned as the same instance, without grouping.
			if (elementsCount <= 1)
				return pivotViewInfo25r2Duplicates;

			return pivotViewInfo25r2Duplicates
				.GroupBy(viewInfo => (viewInfo.PivotIdentifier, viewInfo.PivotTableName,
					viewInfo.ViewType, viewInfo.IsDefault, viewInfo.IsShared))
				.Select(group => group.First())
				.ToList(elementsCount);
		}

		/// <summary>
		/// Parses JSON content of a Pivot View into <see cref="ParsedPivotViewFrom25R2"/>
		/// </summary>
		/// <param name="viewKeyInJsonMapStr">Id of a Pivot View (also conforms to its record ID)</param>
		protected ResultOrError<ParsedPivotViewFrom25R2> ParseFromJson(string viewKeyInJsonMapStr, object? pivotViewData)
		{
			// The map key must be a GUID, but it is used only in error messages; the returned view
			// ID is read from the properties.
			if (viewKeyInJsonMapStr.IsNullOrWhiteSpace() || !Guid.TryParse(viewKeyInJsonMapStr, out Guid viewKeyInJsonMap))
			{
				return new PivotMigrationException("Failed to parse the value " +
				                                   $"\"{viewKeyInJsonMapStr}\" of the pivot view GUID key in the JSON map");
			}
			
			Dictionary<string, object?>? viewProperties =
				ParseViewInfoProperties(pivotViewData);

			// A null property map and an empty one both produce the same error.
			if (viewProperties?.Count is null or 0)
				return new PivotMigrationException("Failed to parse the pivot view properties from the JSON data " +
				                                   $"\"{pivotViewData?.ToString()}\" " +
				                                   $"for a view with a key \"{viewKeyInJsonMap}\"" );
			
			// Only the view ID is required. Every other property falls back to null when it is
			// missing or cannot be parsed.
			var viewIdResult = TryGetViewID(viewProperties);

			if (viewIdResult.IsError)
				return viewIdResult.Error;
				
			PivotTableIdentifier? pivotIdentifier = TryGetPivotIdentifier(viewProperties);
			GridViewType? viewType = TryGetViewType(viewProperties);
			string? pivotName = TryGetPivotName(viewProperties);
			bool? isDefault = TryGetIsDefault(viewProperties);
			bool? isShared = TryGetIsShared(viewProperties);
			bool? isFavorite = TryGetIsFavorite(viewProperties);
				
			return new ParsedPivotViewFrom25R2(viewIdResult.Value, viewType, pivotIdentifier, pivotName, isDefault, isShared, isFavorite);
		}
		
		/// <summary>
		/// Data that is already a dictionary is used as it is, null stays null, and anything else
		/// goes to the subclass parser.
		/// </summary>
		protected virtual Dictionary<string, object?>? ParseViewInfoProperties(object? pivotViewData)
		{
			// In 72100, JSON data from the database is parsed as Dictionary<string, object>
			return (pivotViewData as Dictionary<string, object?>) ??
			       (pivotViewData is null ? null : ParseViewInfoPropertiesFromJson(pivotViewData));
		}
		
		protected ResultOrError<Guid> TryGetViewID(Dictionary<string, object?> pivotViewProperties)
		{
			if (!pivotViewProperties.TryGetValue(PivotTablePreferences.Names.ViewRecordId, out object? viewIdJsonValue))
			{
				string viewPropertiesListStr = String.Join(", ", pivotViewProperties);
				
				return new PivotMigrationException("Failed to obtain the " +
				                                   $"\"{PivotTablePreferences.Names.ViewRecordId}\" property from the collection of pivot " +
				                                   $"view properties:\"{viewPropertiesListStr}\"");
			}
				
			// A value that is not a string is converted with ToString before the whitespace check.
			// A null value therefore fails as "null or whitespace" rather than as a missing key.
			string? viewIdStrValue = (viewIdJsonValue as string ?? viewIdJsonValue?.ToString())
				.NullIfWhitespace();
				
			if (viewIdStrValue is null)
			{
				string viewPropertiesListStr = String.Join(", ", pivotViewProperties);
				
				return new PivotMigrationException($"The \"{PivotTablePreferences.Names.ViewRecordId}\" " +
				                                   "property value is null or whitespace in the collection of pivot " +
				                                   $"view properties:\"{viewPropertiesListStr}\"");
			}
		
			if (!Guid.TryParse(viewIdStrValue, out Guid viewIdValue))
			{
				return new PivotMigrationException("Failed to parse the value of the pivot view ID " +
				                                   $"\"{viewIdStrValue}\" into a valid GUID");
			}
			
			return viewIdValue;
		}
		
		protected PivotTableIdentifier? TryGetPivotIdentifier(Dictionary<string, object?> pivotViewProperties)
		{
			if (!pivotViewProperties.TryGetValue(PivotTablePreferences.Names.PivotTableIdOrNoteId, out object? pivotIdJson))
				return null;

			return PivotTableIdentifier.TryParse(pivotIdJson);
		}
		
		/// <summary>
		/// The match is case-insensitive. Any value other than the two known presentation types
		/// gives null, and ParseScreenPreferencesIntoViewInfosByID then drops that view.
		/// </summary>
		protected virtual GridViewType? TryGetViewType(Dictionary<string, object?> pivotViewProperties)
		{
			if (!pivotViewProperties.TryGetValue(PivotTablePreferences.Names.GridPresentationType, out object? gridPresentationTypeJson))
				return null;
				
			string? gridPresentationType = gridPresentationTypeJson as string ?? gridPresentationTypeJson?.ToString();

			if (gridPresentationType is null)
				return null;
				
			if (gridPresentationType.Equals(PivotTablePreferences.Values.GridPresentationType_Pivot, StringComparison.OrdinalIgnoreCase))
				return GridViewType.PivotTable;
				
			if (gridPresentationType.Equals(PivotTablePreferences.Values.GridPresentationType_Table, StringComparison.OrdinalIgnoreCase))
				return GridViewType.Table;

			return null;
		}
		
		protected string? TryGetPivotName(Dictionary<string, object?> pivotViewProperties)
		{
			if (!pivotViewProperties.TryGetValue(PivotTablePreferences.Names.PivotTableName, out object? pivotTableNameJson))
				return null;

			return (pivotTableNameJson as string ?? pivotTableNameJson?.ToString())
				.NullIfWhitespace();
		}
		
		protected bool? TryGetIsShared(Dictionary<string, object?> pivotViewProperties)
			=> TryGetFlag(pivotViewProperties, PivotTablePreferences.Names.IsShared);
		
		protected bool? TryGetIsDefault(Dictionary<string, object?> pivotViewProperties)
			=> TryGetFlag(pivotViewProperties, PivotTablePreferences.Names.IsDefault);
		
		protected bool? TryGetIsFavorite(Dictionary<string, object?> pivotViewProperties)
			=> TryGetFlag(pivotViewProperties, PivotTablePreferences.Names.IsFavorite);

		/// <summary>
		/// Accepts a real bool, a string, or any other object whose ToString parses with
		/// bool.TryParse, which is case-insensitive. Values such as "1" or "yes" become null, not
		/// false, so callers can tell an unknown flag from a false one.
		/// </summary>
		protected bool? TryGetFlag(Dictionary<string, object?> pivotViewProperties, string flagName)
		{
			if (!pivotViewProperties.TryGetValue(flagName, out object? flagValueJson))
				return null;

			return flagValueJson switch
			{
				bool flagValueInCorrectFormat => flagValueInCorrectFormat,
				string flagValueInJsonFormat => (bool.TryParse(flagValueInJsonFormat, out var valueResult) ? valueResult : null),
				null => null,
				_ => bool.TryParse(flagValueJson.ToString(), out var valueResult) ? valueResult : null
			};
		}
	}
}
