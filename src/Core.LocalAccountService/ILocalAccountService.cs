namespace Core.LocalAccountService {
    using System.Collections.Generic;

    using Core.EventLogger;
    using Core.User.Common;
    using Core.User.Common.Models;

    /// <summary>
    /// The LocalAccountService interface.
    /// </summary>
    public interface ILocalAccountService : IUserService
    {
        /// <summary>
        /// Supplies the event logger; expected to be called before the other members are used.
        /// </summary>
        void Init(IEventLogger eventLogger);

        /// <summary>
        /// Looks up a single user by its identifier.
        /// </summary>
        IQPUser GetUserById(string id);

        /// <summary>
        /// Get all users
        /// </summary>
        /// <param name="currentPage">
        /// The current page.
        /// </param>
        /// <param name="excludedIds">
        /// IDs that will be excluded from the list
        /// </param>
        /// <param name="filterText">
        /// User list filter
        /// </param>
        /// <param name="includedIds">
        /// IDs that should be included in the results
        /// </param>
        /// <param name="withStatus">
        /// Whether or not to return active users only
        /// </param>
        /// <returns>
        /// List of all users
        /// </returns>
        IEnumerable<IQPUser> GetAllUsers(
            int currentPage = 0,
            IEnumerable<string> excludedIds = null,
            string filterText = "",
            IEnumerable<string> includedIds = null,
            bool withStatus = false);

        /// <summary>
        /// Same contract as the IAllUsers method of the same name.
        /// </summary>
        IEnumerable<IQPUser> GetAllUsersFromSecurityGroups(
            IEnumerable<string> securityGroups = null,
            IEnumerable<string> excludedIds = null,
            bool withStatus = false);

        /// <summary>
        /// Gets the user session.
        /// </summary>
        string GetUserSession();

        /// <summary>
        /// Replaces the user-enumeration strategy; passing null is allowed by the default parameter
        /// value.
        /// </summary>
        bool SetGetAllUsers(IAllUsers getAllUsers = null);

        /// <summary>
        /// Set local accounts enabled/disabled
        /// </summary>
        /// <param name="accounts">
        /// The accounts.
        /// </param>
        /// <param name="enabled">
        /// If true you want to enable accounts in list false for disable.
        /// </param>
        /// <returns>
        /// The result of enable/disable operation
        /// </returns>
        IEnumerable<UserEnabled> SetUsersEnabled(IEnumerable<string> accounts, bool enabled);

        /// <summary>
        /// Instead on enable/disble specified user, enable and add user to a privileged group.
        /// This is a kind of "gentleman's agreement" to disable user on JIT expiration.
        /// </summary>
        /// <param name="sid">User SID</param>
        /// <param name="enabled">Final state, expecte TRUE to be enable TRUE (by default)</param>
        /// <param name="privilegedGroup">Privileged group destination</param>
        /// <param name="expirationInMinutes">Expiration in minutes</param>
        UnlockAccount SetUsersEnabledJit(string sid, bool enabled, string privilegedGroup, int expirationInMinutes);

        /// <summary>
        /// Instead on enable/disble specified user, enable and add user to a privileged group.
        /// This is a kind of "gentleman's agreement" to disable user on JIT expiration.
        /// </summary>
        /// <param name="sid">User SID</param>
        /// <param name="enabled">Final state, expecte TRUE to be enable TRUE (by default)</param>
        /// <param name="privilegedGroup">List of Privileged groups destination</param>
        /// <param name="expirationInMinutes">Expiration in minutes</param>
        UnlockAccount SetUsersEnabledJitWithMultiGroup(string sid, bool enabled, List<string> privilegedGroup, int expirationInMinutes);

        /// <summary>
        /// Instead on enable/disble specified user, enable and add user to a privileged group.
        /// This is a kind of "gentleman's agreement" to disable user on JIT expiration.
        /// </summary>
        /// <param name="sid">User SID</param>
        /// <param name="enabled">Final state, expecte TRUE to be enable TRUE (by default)</param>
        /// <param name="privilegedGroupSIDs">List of Privileged groups SIDs destination</param>
        /// <param name="expirationInMinutes">Expiration in minutes</param>
        UnlockAccount SetUsersEnabledJitWithMultiGroupSIDs(string sid, bool enabled, List<string> privilegedGroupSIDs, int expirationInMinutes);

        /// <summary>
        /// Returns the machine's local password and lockout policy as an ILocalPasswordPolicy.
        /// </summary>
        ILocalPasswordPolicy GetLocalPasswordPolicies();
    }
}
