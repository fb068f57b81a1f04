using Core.ADService.Models;
using Core.ADService.Interfaces;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using Core.DomainService.Interfaces;
using Core.Configuration;
using Core.User.Common;
using Core.User.Common.Models;

namespace Core.ADService
{
    /// <summary>
    ///  Interface for the service that handles all the actions related to AD
    /// </summary>
    public interface IADService : IUserService
    {

        /// <summary>
        /// Method to init this service
        /// </summary>
        /// <param name="domainService">The domain service</param>
        /// <param name="configuration">The configuration</param>
        /// <returns>True if initilizes ok</returns>
        new bool Init(IDomainService domainService, IConfiguration configuration);

        /// <summary>
        /// Sets a new password for the account named by the guid string.
        /// </summary>
        void ChangePasswordByUser(string guid, string newPassword);


        /// <summary>
        /// Get Organizational Units
        /// </summary>
        /// <param name="calculateUsers"></param>
        /// <param name="includeJitOU"></param>
        /// <returns>the list of the organizational units</returns>
        IEnumerable<OrganizatinalUnit> GetOrganizationalUnits(bool calculateUsers, bool includeJitOU = false);

        /// <summary>
        /// A method to get all the users with id as login and following role
        /// <param name="includedIds">the user acc names to include</>
        /// <param name="excludedIds">the user acc names to exclude</>
        /// /// <param name="filterText">the text used as filter</>
        /// /// <param name="forceIncludeIds">the user acc names to force to include even if is disabled</>
        /// </summary>
        /// <returns></returns>
        IEnumerable<IQPUser> GetAllUsers(IEnumerable<string> includedIds = null, IEnumerable<string> excludedIds = null, string filterText = "", IEnumerable<string> forceIncludeIds = null, IEnumerable<string> organizationalUnits = null, IEnumerable<string> securityGroups = null,bool calculateProperties = true);


        /// <summary>
        /// A method to get all the security groups 
        /// <param name="excludeDefaultSecurityGroups">True to exclude all the default</>
        /// </summary>
        /// <returns></returns>
        IEnumerable<SecurityGroup> GetSecurityGroups(bool excludeDefaultSecurityGroups);

        /// <summary>
        /// Method to set users enabled/disabled
        /// </summary>
        /// <param name="accounts">The accounts</param>
        /// <param name="enabled">True to enable</param>
        /// <param name="isJit">True if is jit account</param>
        /// <param name="privilegedGroup">The privileged groups to assing</param>
        /// <returns>the list of modified accounts</returns>
        IEnumerable<UserEnabled> SetUsersEnabled(IEnumerable<string> accounts, bool enabled, bool isJit, string privilegedGroup, int? expirationInMinutes);

        /// <summary>
        /// Same as SetUsersEnabled, but several privileged groups are given by name at once, with
        /// an optional expiry in minutes.
        /// </summary>
        IEnumerable<UserEnabled> SetUsersEnabledWithMultiGroup(IEnumerable<string> accounts, bool enabled, List<string> privilegedGroup, int? expirationInMinutes = null);

        /// <summary>
        /// Method to set users enabled/disabled
        /// </summary>
        /// <param name="accounts">The accounts</param>
        /// <param name="enabled">True to enable</param>
        /// <param name="privilegedGroupSIDs">The SIDs of the privileged groups to assing</param>
        /// <returns>the list of modified accounts</returns>
        IEnumerable<UserEnabled> SetUsersEnabledWithMultiGroupSIDs(IEnumerable<string> accounts, bool enabled, List<string> privilegedGroupSIDs, int? expirationInMinutes);


        /// <summary>
        /// With searchRecursively set, members of nested groups are returned too; the caller owns
        /// and should dispose the search result.
        /// </summary>
        PrincipalSearchResult<Principal> GetGroupMembers(string groupName, bool searchRecursively = false);

        /// <summary>
        /// Filters like GetAllUsers, by included and excluded ids and a filter text.
        /// </summary>
        IEnumerable<IQPUser> FindGlobalUsers(IEnumerable<string> included, IEnumerable<string> excluded = null, string filterText = "");

        /// <summary>
        /// Looks up the directory principal for a single account name.
        /// </summary>
        UserPrincipal GetUserPrincipal(string userName);

        /// <summary>
        /// With calculateProperties false, derived user properties are skipped to make the lookup
        /// cheaper.
        /// </summary>
        IQPUser GetUserById(string id, bool calculateProperties = true);

        /// <summary>
        /// Lists managed service accounts, kept apart from ordinary users.
        /// </summary>
        IEnumerable<ManagedServiceAccount> GetMSAs();

        /// <summary>
        /// Add a user to a group
        /// </summary>
        /// <param name="userName">The account to be added to the group</param>
        /// <param name="groupName">The group to be added to</param>
        void AddUserToGroup(string userName, string groupName);

        /// <summary>
        /// Removes a user from a group
        /// </summary>
        /// <param name="userName">The account to be removed from the group</param>
        /// <param name="groupName">The group to be removed</param>
        void RemoveUserFromGroup(string userName, string groupName);


        /// <summary>
        /// Checks by name whether a managed service account is present.
        /// </summary>
        bool MSAExists(string MSAName);


        /// <summary>
        /// Replicates the underlying account from a specific server
        /// </summary>
        /// <param name="samAccountName">The sam account name of the account to replicate</param>
        /// <param name="sourceServer">The server where the account will be replicate from</param>
        /// <returns></returns>
        bool ReplicateAccountFromServer(string samAccountName, string sourceServer);

        /// <summary>
        /// Reports whether the directory recycle bin feature is turned on.
        /// </summary>
        bool IsRecycleBinEnabled();

        /// <summary>
        /// Returns whether locking the computer tied to the given user name took effect.
        /// </summary>
        bool LockComputer(string username);

    }
}
