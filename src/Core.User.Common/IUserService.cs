using System.Collections.Generic;
using Core.User.Common.Models;

namespace Core.User.Common
{
    /// <summary>
    /// The account operations the directory service and the local account service share. Ids are
    /// objectGUID texts for the directory and SIDs for local accounts. Init and GetUserById are
    /// not here, because each service takes different arguments for them.
    /// </summary>
    public interface IUserService
    {
        IQPUser GetUser(string userName);

        /// <summary>
        /// Throws UserNotFoundException when no account has the id.
        /// </summary>
        UnlockAccount UnlockUserAccount(string id);

        /// <summary>
        /// Returns one response per requested entry; a failed entry does not stop the others.
        /// </summary>
        IEnumerable<ResetPasswordResponse> ChangePasswordsByAdmin(IEnumerable<ResetPasswords> passwords);

        /// <summary>
        /// Users whose password expires within the given number of days, from 1 day on.
        /// </summary>
        UserPasswordExpirationResponse GetUsersByDaysToExpire(int intervalDays);

        /// <summary>
        /// Creates a just-in-time account in the privileged group, expiring after the given minutes.
        /// </summary>
        IQPUser CreateUser(string userName, string displayName, string password, string privilegedGroup, int expirationInMinutes);

        IQPUser CreateUserWithMultiGroup(string userName, string displayName, string password, List<string> privilegedGroups, int expirationInMinutes);

        IQPUser CreateUserWithMultiGroupSIDs(string userName, string displayName, string password, List<string> privilegedGroupSIDs, int expirationInMinutes);

        /// <summary>
        /// Logs the user off, deletes the profile and the account, and returns its logon name.
        /// Throws UserNotFoundException when no account has the id.
        /// </summary>
        string DeleteJITUser(string id);
    }
}
