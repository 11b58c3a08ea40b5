/*
 * Holds one user's company ID, user ID and username, and builds it from three loosely typed
 * values. When a value cannot be read, it returns a PivotMigrationException as the error result
 * instead of throwing. ToString prints the fields in record-style braces.
 */
using System;
using System.Text;
using JALMEFEN.Common;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	internal readonly record struct UserData
	{
		public int CompanyID { get; }
		public Guid UserID { get; }
		public string Username { get; }

		public UserData(int companyID, string username, Guid userID)
		{
			CompanyID = companyID;
			Username = username.CheckIfNullOrWhiteSpace(nameof(username));
			UserID = userID;
		}

		/// <summary>
		/// Checks run in the order company ID, user ID, username, and the first failure is
		/// returned, so a row with several bad values reports only one. The user ID is labelled
		/// "PKID" in its message.
		/// </summary>
		public static ResultOrError<UserData> Parse(object companyIdObj, object usernameObj, object userIdObj)
		{
			int? companyId = ParseUtils.ParseAsInt(companyIdObj);
			if (companyId == null)
			{
				return new PivotMigrationException($"Failed to parse \"{"CompanyID"}\" value: {companyIdObj ?? "<null>"}");
			}

			Guid? userId = ParseUtils.ParseAsGuid(userIdObj);
			if (userId == null)
			{
				return new PivotMigrationException($"Failed to parse \"{"PKID"}\" value: {userIdObj ?? "<null>"}");
			}

			// A non-string value is converted with ToString, while null stays null and fails
			// below.
			string username = usernameObj as string ?? usernameObj?.ToString();
			if (Str.IsNullOrWhiteSpace(username))
			{
				return new PivotMigrationException($"Failed to parse \"{"Username"}\" value: {usernameObj ?? "<null>"}");
			}

			return new UserData(companyId.Value, username, userId.Value);
		}

		public override string ToString()
		{
			var builder = new StringBuilder();
			builder.Append(nameof(UserData));
			builder.Append(" { ");
			// PrintMembers always returns true, giving e.g. "UserData { CompanyID = 5, UserID = …,
			// Username = bob }".
			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}

			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append("CompanyID = ");
			builder.Append(CompanyID.ToString());
			builder.Append(", UserID = ");
			builder.Append(UserID.ToString());
			builder.Append(", Username = ");
			builder.Append(Username);
			return true;
		}
	}
}
