/*
 * Turns raw database values for pivot table migration into typed records, indexes screen
 * preferences per company and screen, and finds the one pivot view that belongs to a pivot table.
 * The Parse methods take loosely typed column values and return either a record or a
 * PivotMigrationException as the error of a ResultOrError. Preference sets are keyed
 * case-insensitively by screen ID and user name. GetPivotViewInfo25R2 gathers matching views from
 * shared and per-user preferences. When there is more than one, it passes them to the
 * deduplication logic, together with who owns the pivot's filter.
 */
using JALMEFEN.Common;
using JALMEFEN.Common.Parser;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	/// <summary>
	/// Immutable header of a saved filter, as read from a database row.
	/// </summary>
	internal class FilterHeaderData
	{
		public int CompanyID { get; }

		public Guid FilterID { get; }

		public Guid RefNoteID { get; }

		public string FilterName { get; }

		public string UserName { get; }

		public bool IsDefault { get; }

		public bool IsShared { get; }
		
		public FilterHeaderData(int companyID, Guid filterId, Guid refNoteId, string filterName, string userName, bool isDefault, bool isShared)
		{
			CompanyID = companyID;
			FilterID = filterId;
			RefNoteID = refNoteId;
			FilterName = filterName.NullIfWhitespace();
			UserName = userName.NullIfWhitespace();
			IsDefault = isDefault;
			IsShared = isShared;
		}

		/// <summary>
		/// Checks the values in a fixed order (company ID, filter ID, reference note ID, then both
		/// flags) and returns only the first failure. A raw null shows as "&lt;null&gt;" in the
		/// message. Filter name and user name are never rejected.
		/// </summary>
		public static ResultOrError<FilterHeaderData> Parse(object companyIdObj, object filterIdObj, object refNoteIdObj, object filterNameObj, object userNameObj, object isDefaultObj, object isSharedObj)
		{
			var companyIdParsed = ParseUtils.ParseAsInt(companyIdObj);
			if (companyIdParsed == null)
			{
				return new PivotMigrationException($"Failed to parse \"{nameof(CompanyID)}\" value: {companyIdObj ?? "<null>"}");
			}
			var filterIdParsed = ParseUtils.ParseAsGuid(filterIdObj);
			if (filterIdParsed == null)
			{
				return new PivotMigrationException($"Failed to parse \"{nameof(FilterID)}\" value: {filterIdObj ?? "<null>"}");
			}
			var refNoteIdParsed = ParseUtils.ParseAsGuid(refNoteIdObj);
			if (refNoteIdParsed == null)
			{
				return new PivotMigrationException($"Failed to parse \"{nameof(RefNoteID)}\" value: {refNoteIdObj ?? "<null>"}");
			}
			// A string is used as is, any other non-null value goes through ToString, and null
			// stays null. Example: an int 5 becomes "5".
			var filterName = filterNameObj as string ?? filterNameObj?.ToString();
			var userName = userNameObj as string ?? userNameObj?.ToString();
			var isDefaultParsed = ParseUtils.ParseAsBool(isDefaultObj);
			var isSharedParsed = ParseUtils.ParseAsBool(isSharedObj);
			// The two flags are checked together so one message reports both raw values, even if
			// only one failed.
			if (isDefaultParsed == null || isSharedParsed == null)
			{
				return new PivotMigrationException(
					$"Failed to parse \"{nameof(IsDefault)}\" and \"{nameof(IsShared)}\" values. " +
					$"\"{nameof(IsDefault)}\" value: {isDefaultObj ?? "<null>"}, " +
					$"\"{nameof(IsShared)}\" value: {isSharedObj ?? "<null>"}");
			}

			return new FilterHeaderData(
				companyIdParsed.Value,
				filterIdParsed.Value,
				refNoteIdParsed.Value,
				filterName,
				userName,
				isDefaultParsed.Value,
				isSharedParsed.Value
			);
		}
	}

	/// <summary>
	/// Immutable pivot table row with an Identifier built from its pivot table ID and note ID,
	/// which is what preference lookups match against.
	/// </summary>
	internal class PivotTableData
	{
		public int CompanyID { get; }

		public byte[] CompanyMask { get; }

		public int PivotTableID { get; }

		public string Name { get; }

		public Guid NoteID { get; }

		public string ScreenID { get; }

		public Guid? FilterID { get; }

		public Guid CreatedByID { get; }
		
		public PivotTableIdentifier Identifier { get; }

		public PivotTableData(
			int companyID,
			string name,
			int pivotTableID,
			Guid noteID,
			string screenID,
			Guid? filterID,
			Guid createdByID,
			byte[] companyMask
		)
		{
			CompanyID = companyID;
			// A missing name becomes an empty string rather than null, so callers can format it
			// without a null check.
			Name = name ?? String.Empty;
			PivotTableID = pivotTableID;
			NoteID = noteID;
			ScreenID = screenID.CheckIfNullOrWhiteSpace(nameof(screenID));
			FilterID = filterID;
			CreatedByID = createdByID;
			CompanyMask = companyMask.CheckIfNull(nameof(companyMask));

			// Built once here, so Identifier always agrees with PivotTableID and NoteID.
			Identifier = new PivotTableIdentifier(pivotTableID, noteID);
		}

		public static ResultOrError<PivotTableData> Parse(
			object companyIdObj,
			object pivotTableIdObj,
			object nameObj,
			object noteIdObj,
			object screenIdObj,
			object filterIdObj,
			object createdByIdObj,
			object companyMaskObj
		)
		{
			var companyIdParsed = ParseUtils.ParseAsInt(companyIdObj);
			if (companyIdParsed == null)
			{
				return new PivotMigrationException($"Failed to parse \"{nameof(CompanyID)}\" value: {companyIdObj ?? "<null>"}");
			}
			var pivotTableIdParsed = ParseUtils.ParseAsInt(pivotTableIdObj);
			if (pivotTableIdParsed == null)
			{
				return new PivotMigrationException($"Failed to parse \"{nameof(PivotTableID)}\" value: {pivotTableIdObj ?? "<null>"}");
			}
			var name = nameObj as string ?? nameObj?.ToString();
			var screenId = screenIdObj as string ?? screenIdObj?.ToString();
			// Rejecting a blank screen ID here turns it into a returned error, before the
			// constructor's own check on it is reached.
			if (Str.IsNullOrWhiteSpace(screenId))
			{
				return new PivotMigrationException($"Failed to parse \"{nameof(ScreenID)}\" value: {screenIdObj ?? "<null>"}");
			}
			var noteIdParsed = ParseUtils.ParseAsGuid(noteIdObj);
			if (noteIdParsed == null)
			{
				return new PivotMigrationException($"Failed to parse \"{nameof(NoteID)}\" value: {noteIdObj ?? "<null>"}");
			}
			// Unlike the other IDs, a filter ID that fails to parse is not an error; it leaves
			// FilterID null, meaning the pivot has no filter.
			var filterIdParsed = ParseUtils.ParseAsGuid(filterIdObj);
			var createdByIdParsed = ParseUtils.ParseAsGuid(createdByIdObj);
			if (createdByIdParsed == null)
			{
				return new PivotMigrationException($"Failed to parse \"{nameof(CreatedByID)}\" value: {createdByIdObj ?? "<null>"}");
			}
			// Any value that is not a byte array, null included, becomes an empty array, so the
			// constructor's null check on the mask is always satisfied from Parse.
			var companyMask = companyMaskObj as byte[] ?? Array.Empty<byte>();

			return new PivotTableData(
				companyIdParsed.Value,
				name,
				pivotTableIdParsed.Value,
				noteIdParsed.Value,
				screenId,
				filterIdParsed,
				createdByIdParsed.Value,
				companyMask
			);
		}
	}

	/// <summary>
	/// All screen preference sets of one company, indexed by screen ID ignoring case. A null
	/// sequence gives an empty dictionary. Two sets whose screen IDs differ only in case make
	/// ToDictionary throw.
	/// </summary>
	internal class CompanyScreenPreferences
	{
		public int CompanyID { get; }

		public IReadOnlyDictionary<string, PreferencesSetForScreen> PreferencesByScreenID { get; }

		public CompanyScreenPreferences(int companyID, IEnumerable<PreferencesSetForScreen> preferencesByScreenID)
		{
			CompanyID = companyID;
			PreferencesByScreenID = preferencesByScreenID?
				.ToDictionary(
					preference => preference.ScreenID,
					StringComparer.OrdinalIgnoreCase)
				?? (IReadOnlyDictionary<string, PreferencesSetForScreen>)ImmutableDictionary<string, PreferencesSetForScreen>.Empty;
		}
	}

	/// <summary>
	/// Newtonsoft.Json implementations of the two parsing hooks of the base parser.
	/// </summary>
	internal class PivotViewInfoParser : PivotViewInfoParserBase
	{
		/// <summary>
		/// Expects a JSON object whose values are themselves objects: outer key to a map of
		/// property names and values.
		/// </summary>
		protected override Dictionary<string, Dictionary<string, object>> DeserializePivotViewsJsonStringFromPreferenceRecord(string preferencesJson)
		{
			return Newtonsoft.Json.JsonConvert
				.DeserializeObject<Dictionary<string, Dictionary<string, object>>>(preferencesJson);
		}

		/// <summary>
		/// Newtonsoft deserializes a nested object held as object into a JObject. A view stored as
		/// a JSON string is parsed again; a malformed string makes JObject.Parse throw. Any other
		/// type yields null.
		/// </summary>
		protected override Dictionary<string, object> ParseViewInfoPropertiesFromJson(object pivotViewData)
		{
			return
				pivotViewData is Newtonsoft.Json.Linq.JObject jObject
					? jObject.ToObject<Dictionary<string, object>>()

				: pivotViewData is string pivotViewStr
					? Newtonsoft.Json.Linq.JObject.Parse(pivotViewStr).ToObject<Dictionary<string, object>>()

				: null;
		}
	}

	/// <summary>
	/// Shared and per-user preferences for one company and screen. SharedPreferences may be null.
	/// User preferences are keyed by user name ignoring case, and an empty dictionary replaces a
	/// null sequence.
	/// </summary>
	internal class PreferencesSetForScreen
	{
		public int CompanyID { get; }

		public string ScreenID { get; }

		public SharedScreenPreferencesData SharedPreferences { get; }

		public IReadOnlyDictionary<string, UserScreenPreferencesData> UserPreferencesByUserName { get; }

		public IEnumerable<string> UsedUsers => UserPreferencesByUserName.Keys;



		public PreferencesSetForScreen(
			int companyID,
			string screenID,
			SharedScreenPreferencesData sharedPreferences,
			IEnumerable<UserScreenPreferencesData> userPreferences
		)
		{
			CompanyID = companyID;
			ScreenID = screenID.CheckIfNullOrWhiteSpace(nameof(screenID));
			SharedPreferences = sharedPreferences;
			UserPreferencesByUserName = userPreferences?
				.ToDictionary(
					preference => preference.UserName,
					StringComparer.OrdinalIgnoreCase)
				?? (IReadOnlyDictionary<string, UserScreenPreferencesData>)ImmutableDictionary<string, UserScreenPreferencesData>.Empty;
		}



		/// <summary>
		/// Collects every candidate view for the pivot: first from shared preferences, then from
		/// each user's preferences. The identifier can match more than one key form, so each lookup
		/// returns a list of matches. No candidates gives a successful result with a null view. One
		/// candidate is returned as is. Two or more are passed to deduplication.
		/// </summary>
		public ResultOrError<PivotViewWithUsernameFrom25R2> GetPivotViewInfo25R2(PivotTableWithFilterData pivotWithFilter)
		{
			List<PivotViewWithUsernameFrom25R2> pivotInfoObjectsForSamePivot = new List<PivotViewWithUsernameFrom25R2>();

			if (SharedPreferences != null && MigrationUtils.TryGetAllByPivotIdentifier(SharedPreferences.ViewInfoByPivotIdentifier,
				pivotWithFilter.Identifier, out var pivotViewsForSamePivotIdInDifferentForms))
			{
				var pivotViewsForCurrentPivot = FlattenPivotViewsForSamePivotIdInDifferentForms(pivotViewsForSamePivotIdInDifferentForms);
				pivotInfoObjectsForSamePivot.AddRange(pivotViewsForCurrentPivot);
			}

			foreach (UserScreenPreferencesData userPreferences in UserPreferencesByUserName.Values)
			{
				var pivotViewInfoByPivotId = userPreferences.ViewInfoByPivotIdentifier;
				if (!MigrationUtils.TryGetAllByPivotIdentifier(pivotViewInfoByPivotId, pivotWithFilter.Identifier,
						out var pivotViewsForCurrentPivotId))
					continue;
				var pivotViewsForCurrentPivot = FlattenPivotViewsForSamePivotIdInDifferentForms(pivotViewsForCurrentPivotId);
				pivotInfoObjectsForSamePivot.AddRange(pivotViewsForCurrentPivot);
			}

			switch (pivotInfoObjectsForSamePivot.Count)
			{
				case 0:
					// Nothing was found => this pivot doesn't have any pivot views.
					return new ResultOrError<PivotViewWithUsernameFrom25R2>(null);
				case 1:
					return pivotInfoObjectsForSamePivot[0];

				default:
					// A shared filter and a missing filter both leave the owner null.
					// hasExistingFilter is what tells the two cases apart.
					string existingFilterOwner = null;
					var hasExistingFilter = false;
					if (pivotWithFilter.Filter != null)
					{
						hasExistingFilter = true;
						existingFilterOwner = pivotWithFilter.Filter.IsShared ? null : pivotWithFilter.Filter.UserName.NullIfWhitespace();
					}
					// The error factory is only a delegate, so the message is built only if the
					// duplicates cannot be resolved.
					return PivotViewsDeduplication.TryResolvePivotView25R2DuplicatesForSamePivot(
						existingFilterOwner, hasExistingFilter,
						pivotInfoObjectsForSamePivot, errorFactory: () => CreateErrorForPivotViewDuplicates(pivotWithFilter));
			}
		}

		private Exception CreateErrorForPivotViewDuplicates(PivotTableWithFilterData pivotWithFilter)
		{
			return new PivotMigrationException(
				$"Pivot table \"{pivotWithFilter.PivotName}\" with ID \"{pivotWithFilter.PivotTable.PivotTableID}\", " +
				$"Company ID \"{CompanyID}\", and screen \"{pivotWithFilter.PivotTable.ScreenID}\" " +
				"has inconsistent data in DB tables \"ScreenPreferences\" and \"DefaultScreenPreferences\". " +
				"It has more than one corresponding pivot view."
			);
		}

		/// <summary>
		/// One match returns its own list; several are concatenated lazily with SelectMany. The
		/// caller's AddRange then copies the elements in either case.
		/// </summary>
		private static IEnumerable<PivotViewWithUsernameFrom25R2> FlattenPivotViewsForSamePivotIdInDifferentForms(List<KeyValuePair<PivotTableIdentifier, List<PivotViewWithUsernameFrom25R2>>> pivotViewsWithPivotIdForms)
		{
			switch (pivotViewsWithPivotIdForms.Count)
			{
				case 0:
					return Array.Empty<PivotViewWithUsernameFrom25R2>();
				case 1:
					return pivotViewsWithPivotIdForms[0].Value;
				default:
					return pivotViewsWithPivotIdForms
						.SelectMany(kvp => kvp.Value);
			}
		}
	}
}
