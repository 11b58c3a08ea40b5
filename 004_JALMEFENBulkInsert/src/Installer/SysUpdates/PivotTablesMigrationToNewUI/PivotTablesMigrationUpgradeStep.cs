/*
 * Builds the database commands that move pivot tables into the newer grid-view form, tenant by
 * tenant, and returns them to the caller without running them. MigratePivotTablesToNewUI loads the
 * companies, the screen preferences of each company and all active filters once. For each company
 * it then loads the pivot tables, the existing newer views and the user data, groups the pivots by
 * screen, combines each pivot's data and finally generates commands. Below the top level, a null
 * result means that company failed and an empty collection means there is nothing to migrate.
 * Failures become warnings on the execution observer only when ReportErrors is set, and they never
 * stop the other companies.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	[PXInternalUseOnly]
	public static class PivotTablesMigrationUpgradeStep
	{
		/// <summary>
		/// Gates every warning this class raises. It is true whenever ReportWarnings is true, so
		/// turning it off needs both environment variables set to values that parse as false.
		/// </summary>
		internal static bool ReportErrors { get; }
		internal static bool ReportWarnings { get; }

		/// <summary>
		/// Both flags are read once, before the class is first used. A missing, blank, unparsable
		/// or unreadable variable leaves its flag at true.
		/// </summary>
		static PivotTablesMigrationUpgradeStep()
		{
			// ReportErrors reads this property, so swapping the two assignments would make it see
			// the default false. Because of the short-circuit, the errors variable is not read at
			// all while warnings are on.
			ReportWarnings = ReadEnvironmentFlagSafely("PivotTablesMigration26r2ReportWarnings", defaultValue: true);

			// ReportErrors must always be assigned after ReportWarnings.
			ReportErrors = ReportWarnings  || ReadEnvironmentFlagSafely("PivotTablesMigration26r2ReportErrors", defaultValue: true);
		}

		/// <summary>
		/// Returns the commands for all companies, in company order. The list is empty when the
		/// point is already current, when there are no companies, or when preferences fail to load.
		/// </summary>
		public static List<CommandBase> MigratePivotTablesToNewUI(PointDbmsBase point, ExecutionContext context)
		{
			// A point at the 26r2 version or higher needs no migration. An unknown (null) version
			// is treated as older and is migrated.
			Version pointVersion = VersionUtils.GetVersion(point);
			if (pointVersion != null && VersionUtils.IsValrirex26r2_OrHigher(pointVersion))
				return new List<CommandBase>();

			var orderedCompanies = CompanyDataProvider.GetOrderedCompanies(point, context.EventsObserver);
			// No companies means no work and no warning.
			if (orderedCompanies.IsNullOrEmpty())
				return new List<CommandBase>();

			// Null here means the preferences query failed and was already reported, so the
			// migration stops for every company, not just one.
			var companiesScreenPreferences = GetScreenPreferencesForAllCompanies(point, pointVersion, context, orderedCompanies);
			if (companiesScreenPreferences == null)
				return new List<CommandBase>();

			// Filters are loaded once and passed to every company instead of being queried per
			// tenant.
			AllFiltersWithActiveConditionsSet allFilters = 
				FilterRowDataRepository.GetFiltersWithActiveFilterConditions(point, context.EventsObserver);

			List<CommandBase> allMigrationCommands = new List<CommandBase>();
			foreach (CompanyHeader company in orderedCompanies)
			{
				// A company with no entry gets null preferences, which the lower methods accept as
				// having no preferences.
				companiesScreenPreferences.TryGetValue(company.Id, out CompanyScreenPreferences companyScreenPreferences);
				IReadOnlyCollection<CommandBase> tenantMigrationCommands = PrepareAndMigratePivotTablesForCompany(
																				point, context, company, orderedCompanies,
																				companyScreenPreferences,
																				allFilters);
				// Null means this tenant failed. Its commands are dropped and the loop moves on,
				// so one bad tenant does not block the rest.
				if (tenantMigrationCommands == null)
				{
					if (ReportErrors)
					{
						var exceptionToReport = new PivotMigrationException(
																	$"Failed to migrate pivot tables for tenant \"{company.Cd}\" with ID \"{company.Id}\".");
						context.EventsObserver.Warning(exceptionToReport);
					}
				}
				else if (tenantMigrationCommands.Count > 0)
				{
					allMigrationCommands.AddRange(tenantMigrationCommands);
				}
			}

			return allMigrationCommands;
		}

		private static IReadOnlyDictionary<int, CompanyScreenPreferences> GetScreenPreferencesForAllCompanies(
			PointDbmsBase point, Version valrirexVersion, ExecutionContext context, List<CompanyHeader> orderedCompanies)
		{
			// For a point known to be older than 25r2 the query is skipped, and the empty map
			// gives every company null preferences. A null version still runs the query.
			if (valrirexVersion != null && !VersionUtils.IsValrirex25r2_OrHigher(valrirexVersion))
			{
				return ImmutableDictionary<int, CompanyScreenPreferences>.Empty;
			}

			var screenPreferencesQueryResult = ScreenPreferencesDataRepository.GetScreenPreferencesByCompany(point,
																				orderedCompanies, context.EventsObserver);
			if (screenPreferencesQueryResult.IsError)
			{
				if (ReportErrors)
				{
					var exceptionToReport = new PivotMigrationException(
								"Errors happened during the retrieval of screen preferences data. Pivot tables migration will be stopped.",
								screenPreferencesQueryResult.Error);
					context.EventsObserver.Warning(exceptionToReport);
				}
				// Null, unlike the empty map, tells the caller to abandon the whole migration.
				return null;
			}

			IReadOnlyDictionary<int, CompanyScreenPreferences> companyScreenPreferences = screenPreferencesQueryResult.Value;
			// A successful query that yields null becomes an empty map, so the caller's
			// TryGetValue never runs on null.
			return companyScreenPreferences ?? ImmutableDictionary<int, CompanyScreenPreferences>.Empty;
		}

		private static IReadOnlyCollection<CommandBase> PrepareAndMigratePivotTablesForCompany(
			PointDbmsBase point,
			ExecutionContext context,
			CompanyHeader company,
			List<CompanyHeader> allCompanies,
			CompanyScreenPreferences companyScreenPreferences,
			AllFiltersWithActiveConditionsSet allFiltersWithConditions)
		{
			(IReadOnlyCollection<PivotTableWithFilterData> pivotTablesFrom25R2, MultiplePivotsMigrationResult pivotPresentationMigrations) = 
				PivotTablesDataRepository.GetAllPivotTablesWithFilterData(point, company, allCompanies, allFiltersWithConditions, context.EventsObserver);
			// Null from the repository marks a load failure, while an empty set means the tenant
			// has no pivots and yields no commands.
			if (pivotTablesFrom25R2 == null)
				return null;

			if (pivotTablesFrom25R2.Count == 0)
				return Array.Empty<CommandBase>();

			(IReadOnlyCollection<GridDataPresentationData> pivotViews26r2, MultiplePivotsMigrationResult pivotViewsMigrations26r2) = GridDataPresentationRepository.GetExistingPivotGridViewsIn26R2(
																								point, company, 
																								allCompanies, context.EventsObserver);
			// The migration results from the pivot load and the view load are merged below, so the
			// logger sees both.
			if (pivotViews26r2 == null)
				return null;

			MultiplePivotsMigrationResult combinedMigrations = pivotPresentationMigrations.CombineWith(pivotViewsMigrations26r2);
			// Users are fetched only for the names that pivots, existing views and preferences
			// actually reference.
			HashSet<string> allUsedUsernames = GetAllUsedUsernames(pivotTablesFrom25R2, companyScreenPreferences, pivotViews26r2);
			ResultOrError<IReadOnlyDictionary<string, List<UserData>>> usersDataQueryResult = 
							UserDataRepository.GetUsersData(point, company, allCompanies, allUsedUsernames, context.EventsObserver);
			if (usersDataQueryResult.IsError)
			{
				if (ReportErrors)
				{
					var exceptionToReport = new PivotMigrationException(
								$"Errors happened during the retrieval of users data for tenant \"{company.Cd}\"" +
								$" with ID \"{company.Id}\". Pivot tables migration for the tenant will not be performed.",
								usersDataQueryResult.Error);
					context.EventsObserver.Warning(exceptionToReport);
				}
				return null;
			}

			// The logger is built from the combined results and shared through the context, and it
			// receives the per-pivot errors from later steps.
			MigrationErrorLogger migrationLogger = 
					new MigrationErrorLogger(context.EventsObserver, combinedMigrations, reportOnlyFirstError: ReportErrors);
			ResultOrError<CompanyPivotsMigrationContext> pivotsMigrationContext = CompanyPivotsMigrationContext.Create(
															point, migrationLogger, context.EventsObserver,
															usersDataQueryResult.Value, company, allCompanies,
															companyScreenPreferences, pivotViews26r2, pivotTablesFrom25R2);
			if (pivotsMigrationContext.IsError)
			{
				if (ReportErrors)
				{
					var exceptionToReport = new PivotMigrationException(
								$"Errors happened during the preparation of data for the migration of pivot tables for tenant \"{company.Cd}\"" +
								$" with ID \"{company.Id}\". Pivot tables migration for the tenant will not be performed.",
								pivotsMigrationContext.Error);
					context.EventsObserver.Warning(exceptionToReport);
				}
				return null;
			}

			// This is reached only after every per-tenant load succeeded. From here the result is
			// a list, possibly empty, and never null.
			return MigratePivotTablesForCompany(pivotsMigrationContext.Value, pivotTablesFrom25R2);
		}

		private static HashSet<string> GetAllUsedUsernames(
			IReadOnlyCollection<PivotTableWithFilterData> allPivotsWithFiltersData,
			CompanyScreenPreferences companyScreenPreferences,
			IReadOnlyCollection<GridDataPresentationData> existingPivotViews26r2)
		{
			// A pivot with no filter contributes a null name, which the final Where removes.
			IEnumerable<string> usernames =
				allPivotsWithFiltersData
				.Select(pivot => pivot.Filter?.UserName)
				.Concat(existingPivotViews26r2.Select(view => view.UserName));
			// The null-conditional makes null preferences compare as false, so the block is
			// skipped rather than throwing.
			if (companyScreenPreferences?.PreferencesByScreenID.Count > 0)
			{
				var usedUsernamesFromScreenPreferences =
							companyScreenPreferences.PreferencesByScreenID.Values
							.SelectMany(screenPreferences => screenPreferences.UsedUsers, (screenPreferences, username) => username);
				usernames = usernames.Concat(usedUsernamesFromScreenPreferences);
			}

			// Blank names are dropped and case is ignored, so "Admin" and "admin" yield a single
			// entry.
			return usernames
					.Where(username => !username.IsNullOrWhiteSpace())
					.ToHashSetAcu(StringComparer.OrdinalIgnoreCase);
		}

		private static IReadOnlyCollection<CommandBase> MigratePivotTablesForCompany(CompanyPivotsMigrationContext migrationContext,
																					 IReadOnlyCollection<PivotTableWithFilterData> allPivotsWithFiltersData)
		{
			// Screen IDs are grouped ignoring case, so pivots under "AB1" and "ab1" land in one
			// group and share one preferences lookup.
			IEnumerable<IGrouping<string, PivotTableWithFilterData>> groupsByScreenID =
							allPivotsWithFiltersData.GroupBy(pivot => pivot.PivotTable.ScreenID, StringComparer.OrdinalIgnoreCase);

			var sqlCommands = new List<CommandBase>(allPivotsWithFiltersData.Count);
			foreach (IGrouping<string, PivotTableWithFilterData> pivotsGroupByScreenID in groupsByScreenID)
			{
				string screenID = pivotsGroupByScreenID.Key;
				PreferencesSetForScreen preferencesSetForScreen = null;
				// With no company preferences the lookup is skipped and preferencesSetForScreen
				// stays null.
				migrationContext.CompanyScreenPreferences?.PreferencesByScreenID.TryGetValue(screenID, out preferencesSetForScreen);
				ScreenPivotViews26r2Context existingScreenViews26r2Context = migrationContext.GetExistingScreenViews26r2Context(screenID);

				IReadOnlyCollection<CommandBase> commandsToMigratePivotTables = 
					MigratePivotTablesForScreen(migrationContext, pivotsGroupByScreenID,
												preferencesSetForScreen, existingScreenViews26r2Context);
				if (commandsToMigratePivotTables.Count > 0)
				{
					sqlCommands.AddRange(commandsToMigratePivotTables);
				}
			}

			return sqlCommands;
		}

		private static IReadOnlyCollection<CommandBase> MigratePivotTablesForScreen(
			CompanyPivotsMigrationContext migrationContext,
			IEnumerable<PivotTableWithFilterData> allPivotsForScreen,
			PreferencesSetForScreen preferencesSetForScreen,
			ScreenPivotViews26r2Context existingScreenViews26r2Context)
		{
			// Pivots whose data could not be combined have already been logged and are excluded
			// here.
			IReadOnlyCollection<PivotTableCombinedData> combinedDataForScreen =
				CombineScreenPivotData(allPivotsForScreen, preferencesSetForScreen, migrationContext);
			if (combinedDataForScreen.Count == 0)
				return Array.Empty<CommandBase>();

			List<GridDataPresentationUpdateInfo> pivotViews26r2UpdateInfo =
				GridDataPresentationMigrator.CreateOrUpdatePivotGridDataPresentations(
					combinedDataForScreen,
					existingScreenViews26r2Context,
					migrationContext.Logger);
			// The migrator can return no updates even for combined pivots, in which case no
			// commands are generated.
			if (pivotViews26r2UpdateInfo.Count == 0)
				return Array.Empty<CommandBase>();

			return GenerateMigrationCommands(pivotViews26r2UpdateInfo,
											 migrationContext.EventsObserver);
		}

		private static IReadOnlyCollection<PivotTableCombinedData> CombineScreenPivotData(
			IEnumerable<PivotTableWithFilterData> allPivotsForScreen,
			PreferencesSetForScreen preferencesSetForScreen,
			CompanyPivotsMigrationContext migrationContext)
		{
			var combinedPivotsData = new List<PivotTableCombinedData>();
			foreach (PivotTableWithFilterData pivotWithData25R2 in allPivotsForScreen)
			{
				// A pivot with no existing newer view gets null here, which is passed on to
				// Combine as it is.
				migrationContext.ExistingPivotViewsIn26r2ByPivotNoteID.TryGetValue(
																pivotWithData25R2.PivotTable.NoteID,
																out GridDataPresentationData existingPivotViewIn26R2);

				ResultOrError<PivotViewWithUsernameFrom25R2> pivotViewInfo = GetPivotViewInfo25R2(pivotWithData25R2, preferencesSetForScreen);
				// The error is logged against this pivot and the pivot is skipped, leaving the
				// remaining pivots of the screen unaffected.
				if (pivotViewInfo.IsError)
				{
					migrationContext.Logger.LogCustomException(pivotWithData25R2, pivotViewInfo.Error);
					continue;
				}

				PivotViewWithUsernameFrom25R2 viewWithUsernameFrom25R2 = pivotViewInfo.Value;
				ResultOrError<PivotTableCombinedData> combineResult = PivotTableCombinedData.Combine(
																			pivotWithData25R2, viewWithUsernameFrom25R2,
																			existingPivotViewIn26R2, migrationContext.AllUsersByUsername);
				if (combineResult.IsError)
				{
					migrationContext.Logger.LogCustomException(pivotWithData25R2, combineResult.Error);
					continue;
				}

				combinedPivotsData.Add(combineResult.Value);
			}

			return combinedPivotsData;
		}

		private static ResultOrError<PivotViewWithUsernameFrom25R2> GetPivotViewInfo25R2(PivotTableWithFilterData pivotWithFilter,
																						 PreferencesSetForScreen preferencesSetForScreen)
		{
			// When the screen has no preference set, or the lookup itself returns null, a
			// ResultOrError built from null is returned instead of a null reference, so the
			// caller's IsError check always has an object to read.
			return preferencesSetForScreen?.GetPivotViewInfo25R2(pivotWithFilter) ??
					new ResultOrError<PivotViewWithUsernameFrom25R2>(null);
		}

		private static IReadOnlyCollection<CommandBase> GenerateMigrationCommands(List<GridDataPresentationUpdateInfo> pivotViews26r2ToUpdate,
																				 IExecutionObserver observer)
		{
			if (pivotViews26r2ToUpdate.Count == 0)
				return Array.Empty<CommandBase>();

			var sqlCommands = new List<CommandBase>(pivotViews26r2ToUpdate.Count);
			foreach (GridDataPresentationUpdateInfo pivotViewUpdateInfo in pivotViews26r2ToUpdate)
			{
				try
				{
					// A null command is left out silently, without a warning.
					CommandBase sqlCommand = MigrationDbCommandsGenerator.GenerateCommandToCreateOrUpdatePivotView26r2(pivotViewUpdateInfo);
					if (sqlCommand != null)
					{
						sqlCommands.Add(sqlCommand);
					}
				}
				catch (Exception ex)
				{
					// A failure here drops only this view's command. The message names the view,
					// company and screen so the view can be found.
					if (ReportErrors)
					{
						var exceptionToReport = new PivotMigrationException(
										$"Failed to generate DB command for \"GridDataPresentation\" pivot view with view name \"{pivotViewUpdateInfo.UpdatedPivotView26r2.Name}\" " +
										$"and view ID \"{pivotViewUpdateInfo.UpdatedPivotView26r2.PresentationID}\" " +
										$"for company ID \"{pivotViewUpdateInfo.UpdatedPivotView26r2.CompanyID}\" and " +
										$"screen ID \"{pivotViewUpdateInfo.UpdatedPivotView26r2.ScreenID}\" due to an error:" +
										$"{Environment.NewLine}{ex.Message}", ex);
						observer.Warning(exceptionToReport);
					}
					continue;
				}
			}
			return sqlCommands;
		}

		private static bool ReadEnvironmentFlagSafely(string environmentVariableName, bool defaultValue)
		{
			try
			{
				// A missing variable comes back null and a whitespace value is turned into null,
				// and both fall back to the default.
				string value = Environment.GetEnvironmentVariable(environmentVariableName).NullIfWhitespace();
				// Any value that ParseAsBool cannot map to a boolean gives null and also falls
				// back to the default.
				bool? parsedValue = value == null ? null : ParseUtils.ParseAsBool(value);
				return parsedValue ?? defaultValue;
			}
			catch (Exception)
			{
				// Any exception while reading or parsing also yields the default, so the static
				// constructor cannot fail here.
				return defaultValue;
			}
		}
	}
}
