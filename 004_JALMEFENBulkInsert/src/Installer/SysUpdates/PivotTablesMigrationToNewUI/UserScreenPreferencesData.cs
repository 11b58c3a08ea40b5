using System.Collections.Generic;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Points;
using JALMEFEN.Olap.PivotTablesMigrationToNewUI;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	#region Types
	/// <summary>
	/// Represents the result of parsing the record for a screen preference for a specific user from a host database.
	/// </summary>
	internal class UserScreenPreferencesData : SharedScreenPreferencesData
	{
		#region Public Properties

		/// <summary>
		/// Always non-blank; enforced both in Parse and in the constructor.
		/// </summary>
		public string UserName { get; }

		#endregion
		
		#region Constructor/Destructor

		protected UserScreenPreferencesData(
			int companyID,
			string screenId,
			string userName,
			string preferenceKey,
			string preferenceType,
			string preferences,
			IReadOnlyDictionary<PivotTableIdentifier, List<PivotViewWithUsernameFrom25R2>> viewInfoByPivotIdentifier)
				: base(
					companyID,
					screenId,
					preferenceKey,
					preferenceType,
					preferences,
					viewInfoByPivotIdentifier)
		{
			UserName = userName.CheckIfNullOrWhiteSpace(nameof(userName));
		}
		#endregion

		#region Static Methods

		/// <summary>
		/// Creates an instance of <see cref="UserScreenPreferencesData"/> from a datarow from the host database, parsing the necessary information into the required strongly-typed variables.
		/// </summary>
		/// <param name="companyIdObj">An object extracted from the host database that represents the Company ID.</param>
		/// <param name="screenIdObj">An object extracted from the host database that represents the Screen ID.</param>
		/// <param name="userNameObj">An object extracted from the host database that represents the UserName.</param>
		/// <param name="preferenceKeyObj">An object extracted from the host database that represents the Preference Key.</param>
		/// <param name="preferenceTypeObj">An object extracted from the host database that represents the Preference Type.</param>
		/// <param name="preferencesObj">An object extracted from the host database that represents the Preferences.</param>
		public static ResultOrError<UserScreenPreferencesData> Parse(
			object companyIdObj,
			object screenIdObj,
			object userNameObj,
			object preferenceKeyObj,
			object preferenceTypeObj,
			object preferencesObj,
			PivotViewInfoParser pivotViewInfoParser,
			IExecutionObserver observer)
		{

			// The username is checked first so a per-user record with a blank user is rejected
			// before its preferences are parsed, and is never treated as shared.
			string userName = userNameObj as string ?? userNameObj?.ToString();

			if (userName.IsNullOrWhiteSpace())
			{
				return new PivotMigrationException(
					$"Failed to parse \"{nameof(UserName)}\"" +
					$" value: {userNameObj ?? "<null>"}");
			}

			// Passing the username makes the shared parser expect unshared views and tag each view
			// with this user.
			var sharedSsp = SharedScreenPreferencesData.Parse(companyIdObj, screenIdObj, preferenceKeyObj, preferenceTypeObj, preferencesObj, userName, pivotViewInfoParser, observer);
			if (sharedSsp.IsError)
				return sharedSsp.Error;
			var data = sharedSsp.Value;
			// Rebuilds as the derived type from the parsed base values; the view dictionary
			// instance is passed on and reused, not copied.
			return new UserScreenPreferencesData(
				data.CompanyID,
				data.ScreenID,
				userName,
				data.PreferenceKey,
				data.PreferenceType,
				data.Preferences,
				data.ViewInfoByPivotIdentifier);
		}

		#endregion
	}
	#endregion
}
