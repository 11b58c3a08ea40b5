using JALMEFEN.Common;
using JALMEFEN.DbServices.Model;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	/// <summary>
	/// Companies are expected in an order where every parent comes before its children: duplicate
	/// removal only looks at parents already in the result dictionary.
	/// </summary>
	internal class ScreenPreferencesDataCombiner
	{
		private readonly List<CompanyHeader> _orderedCompanies;
		private readonly IReadOnlyDictionary<int, List<SharedScreenPreferencesData>> _sharedPreferencesByCompanyID;
		private readonly IReadOnlyDictionary<int, List<UserScreenPreferencesData>> _userPreferencesByCompanyID;

		public ScreenPreferencesDataCombiner(IEnumerable<CompanyHeader> orderedCompanies,
			IEnumerable<SharedScreenPreferencesData> defaultPreferences, IEnumerable<UserScreenPreferencesData> userPreferences)
		{
			// A null sequence becomes an empty list and null preference sequences become empty
			// dictionaries, so later lookups never need null checks.
			_orderedCompanies = orderedCompanies as List<CompanyHeader>
				?? orderedCompanies?.ToList()
				?? new List<CompanyHeader>(0);

			_sharedPreferencesByCompanyID = defaultPreferences?.GroupBy(p => p.CompanyID).ToDictionary(
					group => group.Key,
					group => group.ToList())
				?? (IReadOnlyDictionary<int, List<SharedScreenPreferencesData>>)ImmutableDictionary<int, List<SharedScreenPreferencesData>>.Empty;

			_userPreferencesByCompanyID = userPreferences?.GroupBy(p => p.CompanyID).ToDictionary(
					group => group.Key,
					group => group.ToList())
				?? (IReadOnlyDictionary<int, List<UserScreenPreferencesData>>)ImmutableDictionary<int, List<UserScreenPreferencesData>>.Empty;
		}

		public Dictionary<int, CompanyScreenPreferences> CombineSharedAndUserScreenPreferences()
		{
			var combinedPreferencesDictionary = new Dictionary<int, CompanyScreenPreferences>(_orderedCompanies.Count);

			foreach (var company in _orderedCompanies)
			{
				// A company with no records is skipped and gets no entry in the result, so its
				// children find nothing to compare against for it.
				var companySharedPreferenceRecords = _sharedPreferencesByCompanyID.TryGetValue(company.Id, out List<SharedScreenPreferencesData> _tmp) ? _tmp : new List<SharedScreenPreferencesData>();
				var companyUserPreferenceRecords = _userPreferencesByCompanyID.TryGetValue(company.Id, out List<UserScreenPreferencesData> _tmp2) ? _tmp2 : new List<UserScreenPreferencesData>();

				if (companySharedPreferenceRecords.Count == 0 && companyUserPreferenceRecords.Count == 0)
				{
					continue;
				}

				//These dictionaries will be modified if a parent company contains a pivot with same ID+screen+CompanyMask of a pivot from this company
				var companySharedPreferenceByScreenID =
					companySharedPreferenceRecords.ToDictionary(pref => pref.ScreenID, StringComparer.OrdinalIgnoreCase);
				var companyUserPreferencesByScreenID = companyUserPreferenceRecords
					.GroupBy(pref => pref.ScreenID, StringComparer.OrdinalIgnoreCase)
					.ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

				// Duplicates must be removed before combining, because the combined result is
				// stored and later used as the parent data for child companies.
				var parentTenants = CompanyDataProvider.GetParentCompaniesList(company, _orderedCompanies).ToList();
				RemoveDuplicatePivotViewsFromParentCompanies(parentTenants, companySharedPreferenceByScreenID,
					companyUserPreferencesByScreenID, combinedPreferencesDictionary);

				var preferencesForAllScreens =
					CombinePreferencesForScreen(company.Id, companySharedPreferenceByScreenID, companyUserPreferencesByScreenID);

				var companyScreenPreferences = new CompanyScreenPreferences(company.Id, preferencesForAllScreens);
				combinedPreferencesDictionary.Add(company.Id, companyScreenPreferences);
			}

			return combinedPreferencesDictionary;
		}

		// Remove duplicate pivot views from parent companies, by iterating through every parent company
		// (For example, company has 1 shared pivot A with name 'Test' -> parent company has pivot with same ID, name and same CompanyMask -> it means that same pivot exists in both companies, so need to remove pivot from one of the companies)
		private void RemoveDuplicatePivotViewsFromParentCompanies(List<CompanyHeader> parentTenants,
			Dictionary<string, SharedScreenPreferencesData> companySharedPreferenceByScreenID, Dictionary<string, List<UserScreenPreferencesData>> companyUserPreferencesByScreenID,
			Dictionary<int, CompanyScreenPreferences> alreadyProcessedPreferencesByCompanyId)
		{
			if (parentTenants.Count == 0)
			{
				return;
			}

			foreach (var parentCompany in parentTenants)
			{
				// Only parents already added to the result are checked; a parent that comes later
				// in the order, or that was skipped as empty, is ignored.
				if (alreadyProcessedPreferencesByCompanyId.TryGetValue(parentCompany.Id, out var parentScreenPreferencesData) && parentScreenPreferencesData.PreferencesByScreenID.Count > 0)
				{
					this.RemoveDuplicatePivotViewsFromParentCompany(parentScreenPreferencesData, companySharedPreferenceByScreenID, companyUserPreferencesByScreenID);
				}
			}
		}

		private void RemoveDuplicatePivotViewsFromParentCompany(CompanyScreenPreferences parentScreenPreferencesData,
			Dictionary<string, SharedScreenPreferencesData> companySharedPreferenceByScreenID, Dictionary<string, List<UserScreenPreferencesData>> companyUserPreferencesByScreenID)
		{
			foreach (var (screenID, parentScreenPreferencesSet) in parentScreenPreferencesData.PreferencesByScreenID)
			{
				if (companySharedPreferenceByScreenID.TryGetValue(screenID, out var companySharedPreferenceForScreen) && companySharedPreferenceForScreen.ViewInfoByPivotIdentifier.Count > 0)
				{
					RemoveDuplicatePivotViewsFromParentPreferenceRecord(companySharedPreferenceForScreen, parentScreenPreferencesSet.SharedPreferences);

					//Remove company shared screen preferences data if they don't contain any pivots anymore
					if (companySharedPreferenceForScreen.ViewInfoByPivotIdentifier.Count == 0)
						companySharedPreferenceByScreenID.Remove(screenID);
				}
				// User preferences are matched by user name, so they are only compared when the
				// parent has user preferences for this screen.
				if (parentScreenPreferencesSet.UserPreferencesByUserName.Count > 0 && companyUserPreferencesByScreenID.TryGetValue(screenID, out var companyUserPreferencesSetForScreen) && companyUserPreferencesSetForScreen.Count > 0)
				{
					RemoveDuplicatePivotViewsFromParentCompany(parentScreenPreferencesSet, companyUserPreferencesSetForScreen);

					//Remove company user screen preferences data if they don't contain any pivots anymore
					if (companyUserPreferencesSetForScreen.Count == 0)
						companyUserPreferencesByScreenID.Remove(screenID);
				}
			}
		}

		private static void RemoveDuplicatePivotViewsFromParentCompany(PreferencesSetForScreen parentScreenPreferencesSet, List<UserScreenPreferencesData> companyUserPreferencesSetForScreen)
		{
			// The loop runs backwards so RemoveAt does not shift the entries that are still to be
			// visited.
			for (int i = companyUserPreferencesSetForScreen.Count - 1; i >= 0; i--)
			{
				var companyUserPreferenceForScreen = companyUserPreferencesSetForScreen[i];
				// Records without a user name cannot be matched to a parent user, so they are kept
				// as they are.
				if (companyUserPreferenceForScreen.UserName.IsNullOrWhiteSpace())
				{
					continue;
				}
				var userName = companyUserPreferenceForScreen.UserName;
				if (companyUserPreferenceForScreen.ViewInfoByPivotIdentifier.Count > 0 && parentScreenPreferencesSet.UserPreferencesByUserName.TryGetValue(userName, out var parentUserPreferencesForScreen))
				{
					RemoveDuplicatePivotViewsFromParentPreferenceRecord(companyUserPreferenceForScreen, parentUserPreferencesForScreen);
				}

				//Remove company user screen preferences data if they don't contain any pivots anymore
				if (companyUserPreferenceForScreen.ViewInfoByPivotIdentifier.Count == 0)
					companyUserPreferencesSetForScreen.RemoveAt(i);
			}
		}

		private static void RemoveDuplicatePivotViewsFromParentPreferenceRecord(SharedScreenPreferencesData companyPreferenceForScreen, SharedScreenPreferencesData parentCompanyPreferenceForScreen)
		{
			// A null parent record or one with no views leaves the company record unchanged.
			if (parentCompanyPreferenceForScreen?.ViewInfoByPivotIdentifier.Count is null or 0)
			{
				return;
			}

			foreach (var (pivotIdentifier, parentCompanyViewInfoWithUserName) in parentCompanyPreferenceForScreen.ViewInfoByPivotIdentifier)
			{
				companyPreferenceForScreen.RemovePivotViewsFromParentCompanyByPivotIdentifier(in pivotIdentifier, parentCompanyViewInfoWithUserName);
			}
		}

		private static IEnumerable<PreferencesSetForScreen> CombinePreferencesForScreen(int companyID, Dictionary<string, SharedScreenPreferencesData> sharedCompanyPreferenceByScreenID, Dictionary<string, List<UserScreenPreferencesData>> userCompanyPreferencesByScreenID)
		{
			//Combine default and user preferences for same CompanyID and ScreenID in a single object
			var preferencesForAllScreens = sharedCompanyPreferenceByScreenID.Keys.Union(userCompanyPreferencesByScreenID.Keys, StringComparer.OrdinalIgnoreCase)
				//Get shared and user preferences for each screen, if one of these does not exist the other record will still be loaded (but the result will be null instead)
				.Select(screenID => (
					screenID,
					defaultScreenPreference: sharedCompanyPreferenceByScreenID.TryGetValue(screenID, out var _tmp) ? _tmp : null
				))
				.Select(a => (
					a.screenID,
					a.defaultScreenPreference,
					userScreenPreferences: userCompanyPreferencesByScreenID.TryGetValue(a.screenID, out var _tmp) ? _tmp : null
				))
				//Create object that contains both shared and user preferences for current screen
				.Select(a =>
					new PreferencesSetForScreen(companyID, a.screenID, a.defaultScreenPreference, a.userScreenPreferences));
			// The sequence is lazy and reads the dictionaries each time it is enumerated, so
			// changes made to them afterwards would appear in the result.
			return preferencesForAllScreens;
		}
	}
}
