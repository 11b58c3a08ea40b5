/*
 * Loads Users table records for a set of usernames within one company and groups them by username.
 * GetUsersData normalizes the names, GetUsersRawData checks the schema and runs the query built by
 * CreateUsersQuery and AddWhereConditionOnUsers, and ParseRawUsersData turns each row into a
 * UserData through ParseUserDataRow. Failures travel back as ResultOrError errors, and the only
 * catch wraps the database read. _usersDataColumns sets both the selected columns and the minimum
 * row width.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using JALMEFEN.Common;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.QueryObjectModel.Projection;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;
using CompanyHeader = JALMEFEN.DbServices.Model.CompanyHeader;
using Yaql = JALMEFEN.DbServices.QueryObjectModel.Yaql;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	internal static class UserDataRepository
	{
		private const string UsersTable = "Users";

		public static ResultOrError<IReadOnlyDictionary<string, List<UserData>>> GetUsersData(
			PointDbmsBase point,
			CompanyHeader company,
			List<CompanyHeader> allCompanies,
			IEnumerable<string> usernames,
			IExecutionObserver observer)
		{
			// Blank names are dropped and duplicates removed case-insensitively, so "admin",
			// "Admin" and " " leave one entry; a null sequence yields a null array.
			string[] usernamesArray = usernames?.Where(username => !Str.IsNullOrWhiteSpace(username))
												.Distinct(StringComparer.OrdinalIgnoreCase)
												.ToArray();

			// No usable names means no query; an empty dictionary is returned.
			if (usernamesArray.IsNullOrEmpty())
			{
				return ImmutableDictionary<string, List<UserData>>.Empty;
			}

			ResultOrError<List<object[]>> readResult = GetUsersRawData(point, usernamesArray, company, allCompanies);
			if (readResult.IsError)
			{
				return readResult.Error;
			}

			if (readResult.Value.Count == 0)
			{
				return ImmutableDictionary<string, List<UserData>>.Empty;
			}

			ResultOrError<IReadOnlyList<UserData>> parseResult = ParseRawUsersData(readResult.Value, observer);
			// One unparsable row fails the whole call, even when other rows parsed.
			if (parseResult.Error != null)
			{
				return parseResult.Error;
			}

			if ((parseResult.Value?.Count ?? 0) == 0)
			{
				return ImmutableDictionary<string, List<UserData>>.Empty;
			}

			// Grouping and lookup ignore case, so "Bob" and "bob" records share one key and one
			// name can map to several UserData.
			return parseResult.Value.GroupBy(userData => userData.Username,
											 StringComparer.OrdinalIgnoreCase)
								.ToDictionary(usersWithSameName => usersWithSameName.Key,
											  usersWithSameName => usersWithSameName.ToList(1),
											  StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Every row is tried before failing so that the aggregate error reports the full count;
		/// per-row warnings depend on the static PivotTablesMigrationUpgradeStep.ReportErrors, not
		/// on a logger instance.
		/// </summary>
		private static ResultOrError<IReadOnlyList<UserData>> ParseRawUsersData(
			List<object[]> rawUsersRows,
			IExecutionObserver observer)
		{
			var parsedUsers = new List<UserData>(rawUsersRows.Count);
			List<Exception> parseErrors = null;
			foreach (object[] rowData in rawUsersRows)
			{
				var parseResult = ParseUserDataRow(rowData);
				if (parseResult.IsError)
				{
					// Allocated only on the first failure, so a fully successful parse creates no
					// error list.
					parseErrors ??= new List<Exception>(4);
					parseErrors.Add(parseResult.Error);

					if (PivotTablesMigrationUpgradeStep.ReportErrors)
					{
						observer.Warning(parseResult.Error);
					}
				}
				else
				{
					parsedUsers.Add(parseResult.Value);
				}
			}

			if (parseErrors != null && parseErrors.Count > 0)
			{
				var error = new AggregateException($"Failed to parse {parseErrors.Count} user records from the \"{UsersTable}\" table.",
												  parseErrors);
				return new PivotMigrationException(
					"An error happened during the parsing of records from the \"Users\" table.",
					error);
			}

			return parsedUsers;
		}

		/// <summary>
		/// Rows that are null or shorter than the three expected columns are reported without
		/// parsing. When UserData.Parse fails, each value is parsed again on its own only to add
		/// whichever identifiers are readable to the message.
		/// </summary>
		private static ResultOrError<UserData> ParseUserDataRow(object[] row)
		{
			if (row == null || row.Length < _usersDataColumns.Length)
			{
				return ProcessRowInInconsistentFormat(row);
			}

			object companyIDValue = ParseUtils.SafelyReadAt(row, UsersColumnIndexInRecords.CompanyID);
			object usernameValue = ParseUtils.SafelyReadAt(row, UsersColumnIndexInRecords.Username);
			object pkIDValue = ParseUtils.SafelyReadAt(row, UsersColumnIndexInRecords.PKID);

			var parseResult = UserData.Parse(companyIDValue, usernameValue, pkIDValue);
			if (parseResult.IsSuccess)
			{
				return parseResult;
			}

			int? companyID = ParseUtils.ParseAsInt(companyIDValue);
			Guid? pkID = ParseUtils.ParseAsGuid(pkIDValue);
			string username = usernameValue as string ?? usernameValue?.ToString();

			string errorMessage = "Failed to parse record data for a UserData";
			if (companyID != null)
			{
				errorMessage += string.Format(" with \"{0}\": \"{1}\"", nameof(UsersColumnIndexInRecords.CompanyID), companyID.Value);
			}

			if (pkID != null)
			{
				errorMessage += string.Format(" with \"{0}\": \"{1}\"", nameof(UsersColumnIndexInRecords.PKID), pkID.Value);
			}

			if (!username.IsNullOrWhiteSpace())
			{
				errorMessage += $" with \"{nameof(UsersColumnIndexInRecords.Username)}\": \"{username}\"";
			}

			// For example, company 2 and user "bob" produce: Failed to parse record data for a
			// UserData with "CompanyID": "2" with "Username": "bob"., then a newline and the error
			// details.
			errorMessage += "." + Environment.NewLine + "Error details:" + parseResult.Error.Message;

			return new PivotMigrationException(errorMessage, parseResult.Error);
		}

		/// <summary>
		/// SafelyReadAt is used because the row may be null or too short; only identifiers that
		/// parse are appended.
		/// </summary>
		private static PivotMigrationException ProcessRowInInconsistentFormat(object[] row)
		{
			string errorMessage = $"A user record from the \"{UsersTable}\" table has an unexpected format. " +
								  $"Expected at least {_usersDataColumns.Length} columns, but got {row?.Length ?? 0}.";

			int? companyID = ParseUtils.ParseAsInt(ParseUtils.SafelyReadAt(row, UsersColumnIndexInRecords.CompanyID));
			if (companyID != null)
			{
				errorMessage += $" {nameof(UsersColumnIndexInRecords.CompanyID)}: {companyID}.";
			}

			object usernameValue = ParseUtils.SafelyReadAt(row, UsersColumnIndexInRecords.Username);
			string username = usernameValue as string ?? usernameValue?.ToString();
			if (!username.IsNullOrWhiteSpace())
			{
				errorMessage += $" {nameof(UsersColumnIndexInRecords.Username)}: \"{username}\".";
			}

			Guid? pkID = ParseUtils.ParseAsGuid(ParseUtils.SafelyReadAt(row, UsersColumnIndexInRecords.PKID));
			if (pkID != null)
			{
				errorMessage += $" {nameof(UsersColumnIndexInRecords.PKID)}: {pkID}.";
			}

			return new PivotMigrationException(errorMessage);
		}

		private static ResultOrError<List<object[]>> GetUsersRawData(
			PointDbmsBase point,
			string[] usernames,
			CompanyHeader company,
			List<CompanyHeader> allCompanies)
		{
			// Missing table or columns are returned as errors before any query runs.
			TableHeader usersTable = point.Schema.GetTable(UsersTable);
			if (usersTable == null)
			{
				return new PivotMigrationException($"The \"{UsersTable}\" was not found in the database schema.");
			}

			var query = CreateUsersQuery(company, allCompanies, usernames);
			// Columns are resolved in _usersDataColumns order, the same order the query selects
			// them, and unknown names are filtered out so the count check below detects them.
			var queryColumnsDb = _usersDataColumns.Select(columnName => usersTable.getColumnByName(columnName))
												  .Where(column => column != null)
												  .ToList(initialCapacity: _usersDataColumns.Length);

			if (queryColumnsDb.Count != _usersDataColumns.Length)
			{
				string missedColumns = _usersDataColumns.Where(columnName =>
															   !queryColumnsDb.Any(c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase)))
														.Join(", ");
				return new PivotMigrationException($"The following columns of the \"{UsersTable}\" table " +
												   $"were not found in the database schema:{missedColumns}");
			}

			try
			{
				// ToList runs inside the try, so failures while enumerating results are caught as
				// well as failures in the call.
				return point.selectTable(query, queryColumnsDb).ToList();
			}
			catch (Exception exception)
			{
				return new PivotMigrationException($"An error happened during the retrieval of data " +
												   $"from \"{UsersTable}\" table", exception);
			}
		}

		private static YaqlTableQuery CreateUsersQuery(
			CompanyHeader company,
			List<CompanyHeader> allCompanies,
			string[] usernames)
		{
			var userTable = Yaql.schemaTable(UsersTable);
			return new YaqlTableQuery(userTable)
				   .AddColumns(userTable, _usersDataColumns)
				   .AddWhereConditionOnUsers(userTable, usernames, company, allCompanies);
		}

		/// <summary>
		/// Restricts rows to the company (through companyIdEq with ignoreDatabaseSpecific set) AND
		/// a Username IN list; assigning Condition replaces any earlier condition on the query.
		/// </summary>
		private static YaqlTableQuery AddWhereConditionOnUsers(this YaqlTableQuery query,
															   YaqlSchemaTable usersTable,
															   string[] usernames,
															   CompanyHeader company,
															   List<CompanyHeader> allCompanies)
		{
			var companyCondition = Yaql.companyIdEq(company.Id, allCompanies, ignoreDatabaseSpecific: true, usersTable.Name);
			var usernameCondition = Yaql.isIn(Yaql.column("Username", usersTable.Name), usernames);
			query.Condition = Yaql.and(companyCondition, usernameCondition);
			return query;
		}

		/// <summary>
		/// Three column names; their count is the minimum row length accepted by the parser.
		/// </summary>
		private static readonly string[] _usersDataColumns = { "CompanyID", "Username", "PKID" };
	}
}
