namespace JALMEFEN.Common.Services
{
	/// <summary>
	/// Represents the license service methods.
	/// </summary>
	public interface ILicenseService
	{
		/// <summary>
		/// Validates the user against the license.
		/// </summary>
		/// <param name="login">User login.</param>
		void ValidateUser(string login);

		/// <summary>
		/// Returns whether license has passed restriction
		/// </summary>
		bool ValidateRestriction(string restriction);

		/// <summary>
		/// Set passwords for all users
		/// </summary>
		void SetAllPartnerSupportPasswords(string currentUserName, string oldPassword, string newPassword);

		/// <summary>
		/// Prepares email subject.
		/// </summary>
		/// <param name="originalSubject">Original unchanged subject</param>
		/// <returns>Prepared subject</returns>
		string PrepareEmailSubject(string originalSubject);

		/// <summary>
		/// Gets installation identifier from license provider.
		/// </summary>
		bool GetInstallationIdFromProvider();

		/// <summary>
		/// Handles an API call in a separate session.
		/// </summary>
		bool HandleApiCallInSeparateSession();
	}
}
