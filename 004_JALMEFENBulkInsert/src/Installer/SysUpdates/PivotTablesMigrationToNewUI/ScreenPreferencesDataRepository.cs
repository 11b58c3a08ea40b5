/*
 * Loads pivot-table screen preferences from two database tables, shared defaults and per-user
 * rows, parses each row, and merges the results per company. GetScreenPreferencesByCompany runs
 * the same pipeline twice through GetParsedScreenPreferencesData, which pairs a raw-row provider
 * with a row parser. Each provider checks the schema, then queries rows filtered on fixed
 * preference key and type values. Failures travel back as ResultOrError errors rather than
 * exceptions, and the default table is read first, so its error stops the run before the user
 * table is queried.
 */
#nullable enable

using Newtonsoft.Json;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.Common;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;
using static JALMEFEN.Olap.PivotTablesMigrationToNewUI.PivotTablePreferences.Values;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	internal static class ScreenPreferencesDataRepository
	{
		/// <summary>
		/// Both tables must load with no failing row before the combiner runs; orderedCompanies is
		/// passed to it unchanged, and any exception it throws is returned as a wrapped error.
		/// </summary>
		public static ResultOrError<Dictionary<int, CompanyScreenPreferences>> GetScreenPreferencesByCompany(PointDbmsBase point, List<CompanyHeader> orderedCompanies, IExecutionObserver observer)
		{
			// One parser instance is shared by every row parse of both tables.
			var pivotViewInfoParser = new PivotViewInfoParser();

			var defaultScreenPreferencesRes = GetParsedScreenPreferencesData(
				point,
				observer,
				GetSharedScreenPreferencesData,
				ParseDefaultPreferences,
				"DefaultScreenPreferences",
				pivotViewInfoParser);
			if (defaultScreenPreferencesRes.IsError)
				return defaultScreenPreferencesRes.Error;

			var userScreenPreferencesRes = GetParsedScreenPreferencesData(
				point,
				observer,
				GetUserScreenPreferencesData,
				ParseUserPreferences,
				"ScreenPreferences",
				pivotViewInfoParser);
			if (userScreenPreferencesRes.IsError)
				return userScreenPreferencesRes.Error;

			try
			{
				var preferencesDataCombiner = new ScreenPreferencesDataCombiner(
					orderedCompanies,
					defaultScreenPreferencesRes.Value,
					userScreenPreferencesRes.Value);

				return preferencesDataCombiner.CombineSharedAndUserScreenPreferences();
			}
			catch (Exception e)
			{
				return new PivotMigrationException("An error happened during the combination of default and user screen preferences.", e);
			}
		}

		/// <summary>
		/// TPrefType is bounded by SharedScreenPreferencesData so that both the default parser and
		/// the user parser fit this one delegate.
		/// </summary>
		private delegate ResultOrError<TPrefType> PreferenceRecordParser<TPrefType>(object?[] row, PivotViewInfoParser pivotViewInfoParser, IExecutionObserver observer) where TPrefType : SharedScreenPreferencesData;
		private delegate ResultOrError<List<object?[]>> RawPreferencesDataProvider(PointDbmsBase dataPoint);

		/// <summary>
		/// Every row is attempted even after a failure, so one call reports all bad rows at once;
		/// if any row fails, the rows that did parse are dropped and a single error is returned.
		/// The table name is used only in messages.
		/// </summary>
		private static ResultOrError<IReadOnlyList<TPrefType>> GetParsedScreenPreferencesData<TPrefType>(
			PointDbmsBase point,
			IExecutionObserver observer,
			RawPreferencesDataProvider rawDataProvider,
			PreferenceRecordParser<TPrefType> preferenceRecordParser,
			string preferenceTableName,
			PivotViewInfoParser pivotViewInfoParser) where TPrefType : SharedScreenPreferencesData
		{
			var defaultPreferencesRawDataRes = rawDataProvider(point);
			if (defaultPreferencesRawDataRes.IsError)
				return defaultPreferencesRawDataRes.Error;

			var rawPreferences = defaultPreferencesRawDataRes.Value;
			// An empty table is not an error: it yields an empty list.
			if (rawPreferences.Count == 0)
				return new List<TPrefType>();

			var preferencesData = new List<TPrefType>(rawPreferences.Count);
			List<Exception>? parsingExceptions = null;

			foreach (var row in rawPreferences)
			{
				var parsedPrefsRes = preferenceRecordParser(row, pivotViewInfoParser, observer);
				if (parsedPrefsRes.IsSuccess)
				{
					preferencesData.Add(parsedPrefsRes.Value);
				}
				else
				{
					// The message lists the row's non-blank field values, e.g. a row {5, null,
					// "X"} gives "5, X"; if none remain, no field list is added.
					var allFieldTexts = Str.Join(
						row.Select(field => field?.ToString()).Where(field => !Str.IsNullOrWhiteSpace(field)),
						", ");

					var errorText = $"Failed to parse screen preferences data for a \"{preferenceTableName}\" record";
					if (!Str.IsNullOrWhiteSpace(allFieldTexts))
						errorText += ": " + allFieldTexts;

					errorText +=
						"." + Environment.NewLine +
						"Error details:" + parsedPrefsRes.Error.Message;
					var e = new PivotMigrationException(errorText, parsedPrefsRes.Error);
					// The list is created only on the first failure.
					parsingExceptions ??= new List<Exception>(4);
					parsingExceptions.Add(e);

					// The warning is sent only when this flag is set; the error is collected and
					// returned either way.
					if (PivotTablesMigrationUpgradeStep.ReportErrors)
						observer.Warning(e);
				}
			}

			if (parsingExceptions != null && parsingExceptions.Count > 0)
			{
				var aggregateException = new AggregateException($"Failed to parse {parsingExceptions.Count} records from the \"{preferenceTableName}\" table.", parsingExceptions);
				return new PivotMigrationException($"An error happened during the parsing of records from the \"{preferenceTableName}\" table.", aggregateException);
			}

			return preferencesData;
		}

		private static ResultOrError<SharedScreenPreferencesData> ParseDefaultPreferences(object?[] row, PivotViewInfoParser pivotViewInfoParser, IExecutionObserver observer)
		{
			// Indexes 0 to 4 assume the order of _sharedScreenPreferencesColumnNames, the column
			// order the query selects; null fills the last value argument.
			const int requiredColumnsNumber = 5;

			if (row.Length >= requiredColumnsNumber)
			{
				return SharedScreenPreferencesData.Parse(
					row[0],
					row[1],
					row[2],
					row[3],
					row[4],
					null,
					pivotViewInfoParser,
					observer);
			}

			return new PivotMigrationException(
				"Failed to parse default screen preferences data due to the insufficient number of fields in the record. " +
				$"Expected at least {requiredColumnsNumber} fields, but got \"{row.Length}\" fields.");
		}

		private static ResultOrError<UserScreenPreferencesData> ParseUserPreferences(object?[] row, PivotViewInfoParser pivotViewInfoParser, IExecutionObserver observer)
		{
			// User rows carry UserName at index 2, shifting the key, type and preferences columns
			// one place right of their position in default rows.
			const int requiredColumnsNumber = 6;

			if (row.Length >= requiredColumnsNumber)
			{
				return UserScreenPreferencesData.Parse(
					row[0],
					row[1],
					row[2],
					row[3],
					row[4],
					row[5],
					pivotViewInfoParser,
					observer);
			}

			return new PivotMigrationException(
				"Failed to parse user screen preferences data due to the insufficient number of fields in the record. " +
				$"Expected at least {requiredColumnsNumber} fields, but got \"{row.Length}\" fields.");
		}


		/// <summary>
		/// Both providers filter on the same key and type column names and differ only in table and
		/// column list.
		/// </summary>
		private static ResultOrError<List<object?[]>> GetSharedScreenPreferencesData(PointDbmsBase point) =>
			GetScreenPreferencesData(
				point,
				"DefaultScreenPreferences",
				_sharedScreenPreferencesColumnNames,
				"PreferenceKey",
				"PreferenceType");

		private static ResultOrError<List<object?[]>> GetUserScreenPreferencesData(PointDbmsBase point) =>
			GetScreenPreferencesData(
				point,
				"ScreenPreferences",
				_userScreenPreferencesColumnNames,
				"PreferenceKey",
				"PreferenceType");


		/// <summary>
		/// The order of these names fixes the row indexes read by ParseDefaultPreferences.
		/// </summary>
		private static readonly string[] _sharedScreenPreferencesColumnNames = new string[]
		{
			"CompanyID",
			"ScreenID",
			"PreferenceKey",
			"PreferenceType",
			"Preferences"
		};

		/// <summary>
		/// The order of these names fixes the row indexes read by ParseUserPreferences.
		/// </summary>
		private static readonly string[] _userScreenPreferencesColumnNames = new string[]
		{
			"CompanyID",
			"ScreenID",
			"UserName",
			"PreferenceKey",
			"PreferenceType",
			"Preferences"
		};

		private static ResultOrError<List<object?[]>> GetScreenPreferencesData(
			PointDbmsBase point,
			string preferencesTableName,
			string[] preferencesColumnNames,
			string preferenceKeyColumnName,
			string preferenceTypeColumnName)
		{
			// A missing table becomes an error instead of a failed query.
			var preferencesTableDb = point.Schema.GetTable(preferencesTableName);
			if (preferencesTableDb == null)
				return new PivotMigrationException("The \"" + preferencesTableName + "\" table was not found in the database schema.");

			var query = CreatePreferencesDataQuery(
				preferencesTableName,
				preferencesColumnNames,
				preferenceKeyColumnName,
				preferenceTypeColumnName);

			// Columns not found in the table are dropped, so a count below the requested length
			// means at least one name is missing.
			var queryColumnsDb = preferencesColumnNames
				.Select(columnName => preferencesTableDb.getColumnByName(columnName))
				.Where(column => column != null)
				.ToList(preferencesColumnNames.Length);

			if (queryColumnsDb.Count != preferencesColumnNames.Length)
			{
				// Missing names are found by comparing each requested name case-insensitively with
				// the names of the columns that were found.
				var notFoundColumnNames = Str.Join(
					preferencesColumnNames.Where(
						columnName => !queryColumnsDb.Any(
							c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase))),
					", ");

				return new PivotMigrationException(
					"The following columns were not found in the database schema: " + notFoundColumnNames);
			}

			try
			{
				// ToList reads all rows here, so a database exception raised while reading is
				// caught below rather than later by the caller.
				return point.selectTable(query, queryColumnsDb)
					.ToList();
			}
			catch (Exception e)
			{
				return new PivotMigrationException("An error happened during the retrieval of data from the \"" + preferencesTableName + "\" table", e);
			}
		}

		private static YaqlTableQuery CreatePreferencesDataQuery(
			string preferencesTableName,
			string[] preferencesColumnNames,
			string preferenceKeyColumnName,
			string preferenceTypeColumnName)
		{
			// The same schema table object serves both the selected columns and the column
			// references in the filter.
			var preferencesTable = Yaql.schemaTable(preferencesTableName);

			return new YaqlTableQuery(preferencesTable)
				.AddColumns(preferencesTable, preferencesColumnNames)
				.AddWhereConditionsOnPreferenceKeyAndType(preferencesTable, preferenceKeyColumnName, preferenceTypeColumnName);
		}

		private static YaqlTableQuery AddWhereConditionsOnPreferenceKeyAndType(
			this YaqlTableQuery query,
			YaqlSchemaTable preferencesTable,
			string preferenceKeyColumnName,
			string preferenceTypeColumnName)
		{
			// PreferenceKey and ControlType are the statically imported preference values; only
			// rows matching both are selected.
			var preferenceKeyCondition = Yaql.eq(Yaql.column(preferenceKeyColumnName, preferencesTable.Name), PreferenceKey);
			var preferenceTypeCondition = Yaql.eq(Yaql.column(preferenceTypeColumnName, preferencesTable.Name), ControlType);

			// Assigning Condition replaces any condition the query already held.
			query.Condition = Yaql.and(
				preferenceKeyCondition,
				preferenceTypeCondition);

			return query;
		}
	}
}
