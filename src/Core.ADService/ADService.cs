/*
 * Manages Active Directory accounts for a just-in-time access workflow. It looks up, lists,
 * unlocks and re-passwords users, and it creates, enables, disables, moves and deletes temporary
 * accounts kept in one organizational unit under the domain root. Init must run first, because
 * nearly every method reads the domain service it stores to get the domain name, the distinguished
 * name and principal contexts. Enabling or creating an account follows one path: a user search, a
 * commit of account flags, a move into the just-in-time unit (created and delete-protected on
 * first use), then group changes that look the account up inside that unit. Failures along this
 * path become JitException, so callers see a single error type. PowerShell is used for replication
 * and for the recycle-bin check.
 */
using Core.ADService.Models;
using Core.ADService.Utils;
using Core.BaseException.Exceptions;
using Core.Configuration;
using Core.Constants;
using Core.DomainService.Interfaces;
using Core.DomainService.Models;
using Core.User.Common;
using Core.User.Common.Exceptions;
using Core.User.Common.Models;
using Core.User.Common.Utils;
using Sentry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Core.ADService
{
    public class ADService : IADService, IUserService
    {
        /// <summary>
        /// Relative name of the unit that holds temporary accounts. GetJitOrganizationalUnit and
        /// CreateJitOU build on this constant, but GetJitPath and ReplicateAccountFromServer spell
        /// the same name out literally. A rename must change all four places to keep the bind
        /// paths, the principal-context container and the created unit in agreement.
        /// </summary>
        private const string JustInTimeOU = "Just In Time Accounts";
        /// <summary>
        /// Written to the description attribute of the unit when CreateJitOU creates it; nothing in
        /// this class reads it back.
        /// </summary>
        private const string JustInTimeOUDescription = "This Organizational Unit holds just-in-time accounts created automatically. Please do not delete to ensure uninterrupted functionality.";
        /// <summary>
        /// Set by Init and dereferenced without null checks by most methods. Calling them before
        /// Init, or after an Init that returned false, ends in a NullReferenceException.
        /// </summary>
        private IDomainService _domainService;
        /// <summary>
        /// Read only for the OU and security-group list files. Init stores it without checking it,
        /// so GetOrganizationalUnits and GetSecurityGroups are the methods that depend on it being
        /// set.
        /// </summary>
        private global::Core.Configuration.IConfiguration _configuration;

        /// <summary>
        /// The result reports only whether a domain service was supplied; a null configuration
        /// still yields true. Callers should treat false as unusable, because the lookup, JIT and
        /// password paths all need the domain service.
        /// </summary>
        public bool Init(IDomainService domainService, global::Core.Configuration.IConfiguration configuration)
        {
            _domainService = domainService;
            _configuration = configuration;
            return _domainService != null;
        }

        /// <summary>
        /// Returns null rather than throwing when no entry matches the id, because SearchADUser
        /// only parses a result when FindOne returns one. Any failure during search or parsing is
        /// rethrown as OperationException carrying just the message, so callers lose the original
        /// type and stack.
        /// </summary>
        public IQPUser GetUserById(string id, bool calculateProperties = true)
        {
            try
            {
                return SearchADUser(id, calculateProperties);
            }
            catch (Exception ex)
            {
                throw new OperationException(ex.Message);
            }
        }

        public IQPUser GetUser(string userName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Resolves the name through the domain service under the root distinguished name. A null
        /// result becomes UserNotFoundException, so callers never receive null from this method.
        /// </summary>
        public UserPrincipal GetUserPrincipal(string userName)
        {
            UserPrincipal userPrincipal = FindUser(userName);
            if (userPrincipal == null)
            {
                throw new UserNotFoundException(userName);
            }
            return userPrincipal;
        }

        /// <summary>
        /// Binds with a default domain context and finds the account by GUID. An account that is
        /// not locked still counts as success, so Success is true whether or not UnlockAccount ran.
        /// Only PrincipalOperationException is translated to OperationException.
        /// </summary>
        public UnlockAccount UnlockUserAccount(string guid)
        {
            var response = new UnlockAccount();
            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain))
            {
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.Guid, guid))
                {
                    try
                    {
                        if (userPrincipal != null)
                        {
                            if (userPrincipal.IsAccountLockedOut())
                            {
                                userPrincipal.UnlockAccount();
                            }
                            response.Success = true;
                            response.AccountId = userPrincipal.Guid.ToString();
                            response.SamAccountName = userPrincipal.SamAccountName;
                        }
                        else
                        {
                            throw new UserNotFoundException(guid);
                        }
                    }
                    catch (PrincipalOperationException ex)
                    {
                        throw new OperationException(ex.Message);
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Binds the user by its current distinguished name on the domain's server and moves it
        /// under the JIT unit. When the existence check fails, the unit is created first, along
        /// with its delete protection. The distinguished name must be the one from before the move;
        /// after MoveTo the old name no longer resolves.
        /// </summary>
        private void MoveUserToJitOU(string distinguishedName)
        {
            CurrentDomainPolicy domain = _domainService.GetCurrentDomainPolicy();
            string orgUnit = GetJitOrganizationalUnit(domain);

            if (!OrganizationalUnitExists(orgUnit, true))
            {
                CreateJitOU(domain);
            }

            using (var userToMoveEntry = new DirectoryEntry("LDAP://" + domain.Name + "/" + distinguishedName))
            using (var newOU = new DirectoryEntry(GetJitPath(domain)))
            {
                userToMoveEntry.MoveTo(newOU);
            }
        }

        private string GetJitPath(CurrentDomainPolicy currentDomain)
        {
            return "LDAP://" + currentDomain.Name + "/OU=Just In Time Accounts," + currentDomain.DistinguishedName;
        }

        /// <summary>
        /// Enables or disables every account whose GUID is listed, returning one UserEnabled per
        /// handled account. With isJit, each account is also moved into the JIT unit, then either
        /// granted the single named group or stripped of its groups with its computer locked.
        /// Per-account directory errors, and JIT errors while disabling, become a Success false
        /// entry and the loop continues. A JitException while enabling leaves the method and
        /// discards the list built so far.
        /// </summary>
        public IEnumerable<UserEnabled> SetUsersEnabled(IEnumerable<string> guids, bool enable, bool isJit, string privilegedGroup, int? expirationInMinutes)
        {
            var usersEnabled = new List<UserEnabled>();
            var adUtils = new ADUtils();

            // Checked once up front, so a missing group fails the whole call before any account
            // flags change. The multi-group variants have no such precheck.
            if (isJit && !PrivilegedGroupExists(privilegedGroup))
                throw new JitException(string.Format(ErrorMessages.JitCreateSgFailed, privilegedGroup));

            using (var entry = new DirectoryEntry(adUtils.GetCurrentDomainPath()))
            {
                try
                {
                    using (var searcher = adUtils.BuildUserSearcher(entry))
                    {
                        // One LDAP filter covers all requested GUIDs. A page size of 1000 makes
                        // FindAll page through the results instead of stopping at the server's
                        // size limit.
                        searcher.Filter = adUtils.GetLdapFilterByIds(guids);
                        searcher.PageSize = 1000;

                        using (var results = searcher.FindAll())
                        {
                            if (results != null)
                            {
                                foreach (SearchResult sr in results)
                                {
                                    if (sr != null)
                                    {
                                        string accountId = sr.GetGuid().ToString();
                                        string samAccountName = sr.GetPropertyValue("samaccountname");

                                        using (var userToUpdate = sr.GetDirectoryEntry())
                                        {
                                            try
                                            {
                                                // Only the disable bit changes; every other bit of
                                                // userAccountControl is kept. Example: flags 0x202
                                                // with enable give 0x200, and flags 0x200 with
                                                // disable give 0x202. Enabling an already enabled
                                                // account writes back the same value.
                                                int ADS_UF_ACCOUNTDISABLE = 0x2;
                                                int flags = (int)userToUpdate.Properties["userAccountControl"].Value;

                                                int userFlagsChangedON = flags | ADS_UF_ACCOUNTDISABLE;
                                                int userFlagsChangedOFF = flags & ~ADS_UF_ACCOUNTDISABLE;

                                                int userControlFlags = enable ? userFlagsChangedOFF : userFlagsChangedON;
                                                userToUpdate.Properties["userAccountControl"].Value = userControlFlags;

                                                if (isJit)
                                                {
                                                    if (expirationInMinutes.HasValue)
                                                    {
                                                        // accountExpires holds a Windows file time, and
                                                        // ToFileTime converts the local time to UTC ticks. A
                                                        // value of 30 therefore gives an expiry 30 minutes
                                                        // from now whatever the server's time zone. In this
                                                        // method the expiry is written only on the JIT path.
                                                        var expirationTime = DateTime.Now.AddMinutes(expirationInMinutes.Value);
                                                        userToUpdate.Properties["accountExpires"].Value = Convert.ToString(expirationTime.ToFileTime());
                                                    }
                                                    // Read before the commit because
                                                    // CommitChangesEnableAccount closes the entry. The
                                                    // value is the account's location before the move,
                                                    // and MoveUserToJitOU binds with it.
                                                    var distinguishedName = userToUpdate.Properties["distinguishedName"].Value.ToString();
                                                    // Flags and expiry are committed before the move
                                                    // because the move works on a separately bound
                                                    // entry. The group steps that follow look the
                                                    // account up in a context rooted at the JIT unit,
                                                    // which only finds it once it has been moved.
                                                    CommitChangesEnableAccount(userToUpdate);

                                                    MoveUserToJitOU(distinguishedName);
                                                    if (enable)
                                                    {
                                                        AddUserToPrivilegedGroup(samAccountName, privilegedGroup);
                                                    }
                                                    else
                                                    {
                                                        // Disabling strips the account's authorization
                                                        // groups and then calls LockComputer, whose boolean
                                                        // result is not checked. If no group at all can be
                                                        // removed, a JitException turns this account's entry
                                                        // into a failure.
                                                        RemoveUserFromAllPrivilegedGroups(samAccountName);
                                                        LockComputer(samAccountName);
                                                    }
                                                }
                                                else
                                                {
                                                    // Without isJit the account stays where it is and no
                                                    // group is touched; only the flag change is
                                                    // committed.
                                                    CommitChangesEnableAccount(userToUpdate);
                                                }

                                                UserEnabled userResponse = new UserEnabled
                                                {
                                                    AccountId = accountId,
                                                    Success = true,
                                                    SamAccountName = samAccountName
                                                };
                                                usersEnabled.Add(userResponse);
                                            }
                                            catch (Exception ex) when (ex is DirectoryServicesCOMException || (!enable && ex is JitException))
                                            {
                                                // The catch filter decides which errors count per
                                                // account: any DirectoryServicesCOMException, and
                                                // JitException only when disabling. Anything else,
                                                // including JitException while enabling, propagates
                                                // out of the method.
                                                UserEnabled userResponse = new UserEnabled
                                                {
                                                    AccountId = accountId,
                                                    Success = false,
                                                    SamAccountName = samAccountName
                                                };
                                                usersEnabled.Add(userResponse);
                                                continue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (ADServiceInvalidIdsException)
                {
                    // The invalid-ids exception from the search block is not rethrown. The partial
                    // list goes through the same fill step as a normal finish, so callers always
                    // receive a list.
                    adUtils.FillSetEnableNotFound(guids, usersEnabled);
                    return usersEnabled;
                }
            }

            adUtils.FillSetEnableNotFound(guids, usersEnabled);
            return usersEnabled;
        }

        /// <summary>
        /// Same flow as SetUsersEnabled but always JIT: every found account gets the expiry when
        /// one is given, the move into the JIT unit, and then group reconciliation by group name.
        /// There is no up-front group check; AddUserToPrivilegedGroup raises an error only when
        /// none of the requested groups exists.
        /// </summary>
        public IEnumerable<UserEnabled> SetUsersEnabledWithMultiGroup(IEnumerable<string> guids, bool enable, List<string> privilegedGroup, int? expirationInMinutes = null)
        {
            var usersEnabled = new List<UserEnabled>();
            var adUtils = new ADUtils();

            using (var entry = new DirectoryEntry(adUtils.GetCurrentDomainPath()))
            {
                try
                {
                    using (var searcher = adUtils.BuildUserSearcher(entry))
                    {
                        searcher.Filter = adUtils.GetLdapFilterByIds(guids);
                        searcher.PageSize = 1000;

                        using (var results = searcher.FindAll())
                        {
                            if (results != null)
                            {
                                foreach (SearchResult sr in results)
                                {
                                    if (sr != null)
                                    {
                                        string accountId = sr.GetGuid().ToString();
                                        string samAccountName = sr.GetPropertyValue("samaccountname");

                                        using (var userToUpdate = sr.GetDirectoryEntry())
                                        {
                                            try
                                            {
                                                int ADS_UF_ACCOUNTDISABLE = 0x2;
                                                int flags = (int)userToUpdate.Properties["userAccountControl"].Value;

                                                int userFlagsChangedON = flags | ADS_UF_ACCOUNTDISABLE;
                                                int userFlagsChangedOFF = flags & ~ADS_UF_ACCOUNTDISABLE;

                                                int userControlFlags = enable ? userFlagsChangedOFF : userFlagsChangedON;
                                                userToUpdate.Properties["userAccountControl"].Value = userControlFlags;

                                                // Applied to every found account here, not only on a
                                                // JIT branch, because this method has no non-JIT
                                                // mode.
                                                if (expirationInMinutes.HasValue)
                                                {
                                                    var expirationTime = DateTime.Now.AddMinutes(expirationInMinutes.Value);
                                                    userToUpdate.Properties["accountExpires"].Value = Convert.ToString(expirationTime.ToFileTime());
                                                }
                                                var distinguishedName = userToUpdate.Properties["distinguishedName"].Value.ToString();
                                                CommitChangesEnableAccount(userToUpdate);

                                                MoveUserToJitOU(distinguishedName);
                                                if (enable)
                                                {
                                                    // Calls the list overload, which first removes the
                                                    // account from groups outside the list (except
                                                    // Domain Users) and then adds the missing ones. The
                                                    // account ends up holding the requested set rather
                                                    // than gaining it on top of its existing groups.
                                                    AddUserToPrivilegedGroup(samAccountName, privilegedGroup);
                                                }
                                                else
                                                {
                                                    RemoveUserFromAllPrivilegedGroups(samAccountName);
                                                    LockComputer(samAccountName);
                                                }

                                                UserEnabled userResponse = new UserEnabled
                                                {
                                                    AccountId = accountId,
                                                    Success = true,
                                                    SamAccountName = samAccountName
                                                };
                                                usersEnabled.Add(userResponse);
                                            }
                                            catch (Exception ex) when (ex is DirectoryServicesCOMException || (!enable && ex is JitException))
                                            {
                                                UserEnabled userResponse = new UserEnabled
                                                {
                                                    AccountId = accountId,
                                                    Success = false,
                                                    SamAccountName = samAccountName
                                                };
                                                usersEnabled.Add(userResponse);
                                                continue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (ADServiceInvalidIdsException)
                {
                    adUtils.FillSetEnableNotFound(guids, usersEnabled);
                    return usersEnabled;
                }
            }

            adUtils.FillSetEnableNotFound(guids, usersEnabled);
            return usersEnabled;
        }

        /// <summary>
        /// SID-driven twin of SetUsersEnabledWithMultiGroup. Entries of privilegedGroupSIDs are SID
        /// strings or domain-relative entries recognised by the text "domain"; these are resolved
        /// against the current domain's SID when groups are compared and added.
        /// </summary>
        public IEnumerable<UserEnabled> SetUsersEnabledWithMultiGroupSIDs(IEnumerable<string> guids, bool enable, List<string> privilegedGroupSIDs, int? expirationInMinutes)
        {
            var usersEnabled = new List<UserEnabled>();
            var adUtils = new ADUtils();

            using (var entry = new DirectoryEntry(adUtils.GetCurrentDomainPath()))
            {
                try
                {
                    using (var searcher = adUtils.BuildUserSearcher(entry))
                    {
                        searcher.Filter = adUtils.GetLdapFilterByIds(guids);
                        searcher.PageSize = 1000;

                        using (var results = searcher.FindAll())
                        {
                            if (results != null)
                            {
                                foreach (SearchResult sr in results)
                                {
                                    if (sr != null)
                                    {
                                        string accountId = sr.GetGuid().ToString();
                                        string samAccountName = sr.GetPropertyValue("samaccountname");

                                        using (var userToUpdate = sr.GetDirectoryEntry())
                                        {
                                            try
                                            {
                                                int ADS_UF_ACCOUNTDISABLE = 0x2;
                                                int flags = (int)userToUpdate.Properties["userAccountControl"].Value;

                                                int userFlagsChangedON = flags | ADS_UF_ACCOUNTDISABLE;
                                                int userFlagsChangedOFF = flags & ~ADS_UF_ACCOUNTDISABLE;

                                                int userControlFlags = enable ? userFlagsChangedOFF : userFlagsChangedON;
                                                userToUpdate.Properties["userAccountControl"].Value = userControlFlags;

                                                if (expirationInMinutes.HasValue)
                                                {
                                                    var expirationTime = DateTime.Now.AddMinutes(expirationInMinutes.Value);
                                                    userToUpdate.Properties["accountExpires"].Value = Convert.ToString(expirationTime.ToFileTime());
                                                }
                                                var distinguishedName = userToUpdate.Properties["distinguishedName"].Value.ToString();
                                                CommitChangesEnableAccount(userToUpdate);

                                                // The SID-based group helper searches only the
                                                // just-in-time unit, so the account is moved first.
                                                MoveUserToJitOU(distinguishedName);

                                                if (enable)
                                                {
                                                    // A missing group is recorded rather than thrown,
                                                    // and JitException follows only when every requested
                                                    // entry is missing. While enabling, that exception
                                                    // escapes the whole method.
                                                    AddUserToPrivilegedGroupsUsingSIDs(samAccountName, privilegedGroupSIDs);
                                                }
                                                else
                                                {
                                                    RemoveUserFromAllPrivilegedGroups(samAccountName);
                                                    LockComputer(samAccountName);
                                                }

                                                UserEnabled userResponse = new UserEnabled
                                                {
                                                    AccountId = accountId,
                                                    Success = true,
                                                    SamAccountName = samAccountName
                                                };
                                                usersEnabled.Add(userResponse);
                                            }
                                            catch (Exception ex) when (ex is DirectoryServicesCOMException || (!enable && ex is JitException))
                                            {
                                                UserEnabled userResponse = new UserEnabled
                                                {
                                                    AccountId = accountId,
                                                    Success = false,
                                                    SamAccountName = samAccountName
                                                };
                                                usersEnabled.Add(userResponse);
                                                continue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (ADServiceInvalidIdsException)
                {
                    adUtils.FillSetEnableNotFound(guids, usersEnabled);
                    return usersEnabled;
                }
            }

            adUtils.FillSetEnableNotFound(guids, usersEnabled);
            return usersEnabled;
        }


        /// <summary>
        /// Closing right after the commit releases the directory object. Callers must read any
        /// property they still need, such as distinguishedName, before calling this.
        /// </summary>
        private void CommitChangesEnableAccount(DirectoryEntry userToUpdate)
        {
            userToUpdate.CommitChanges();
            userToUpdate.Close();
        }

        /// <summary>
        /// Delegates to UserAccountHelper and returns its result unchanged. The enable methods call
        /// it after removing groups and ignore the returned value.
        /// </summary>
        public bool LockComputer(string username)
        {
            var userAccountHelper = new UserAccountHelper();
            return userAccountHelper.LockComputer(username);
        }

        /// <summary>
        /// Resets passwords as an administrator for each ResetPasswords whose userId matches a
        /// found account's GUID. Each account gets its own response: status 200 and success after
        /// the commit, or status 500 with a short message on failure. At the end,
        /// FillPasswordsNotFound receives the requests and the responses collected so far.
        /// </summary>
        public IEnumerable<ResetPasswordResponse> ChangePasswordsByAdmin(IEnumerable<ResetPasswords> passwords)
        {
            var passwordsResponse = new List<ResetPasswordResponse>();
            var adUtils = new ADUtils();

            using (var entry = new DirectoryEntry(adUtils.GetCurrentDomainPath()))
            {
                try
                {
                    using (var searcher = adUtils.BuildUserSearcher(entry))
                    {
                        var ids = passwords.Select(password => password.userId);
                        searcher.Filter = adUtils.GetLdapFilterByIds(ids);
                        searcher.PageSize = 1000;

                        using (var results = searcher.FindAll())
                        {
                            if (results != null)
                            {
                                foreach (SearchResult sr in results)
                                {
                                    if (sr != null)
                                    {
                                        string userId = sr.GetGuid().ToString();
                                        string samAccountName = sr.GetPropertyValue("samaccountname");

                                        using (var userToUpdate = sr.GetDirectoryEntry())
                                        {
                                            // Search results carry GUIDs, so each result is
                                            // matched back to its request by comparing lower-cased
                                            // GUID strings. If two requests share an id, the first
                                            // one wins.
                                            ResetPasswords passwordObject = passwords.FirstOrDefault(resetPassword => resetPassword.userId.ToLower().Equals(userId.ToLower()));

                                            try
                                            {
                                                string newPassword = passwordObject.password;
                                                // Set the new password
                                                userToUpdate.Invoke("SetPassword", new object[] { newPassword });

                                                // Set the flag to force the user to change the password at the next logon
                                                if (passwordObject.mustChangePasswordAtNextLogon)
                                                {
                                                    // Set before CommitChanges so it is written in the
                                                    // same commit, while the SetPassword invoke above
                                                    // acts on the directory object at once.
                                                    userToUpdate.Properties["pwdLastSet"].Value = 0;
                                                }
                                                userToUpdate.CommitChanges();
                                                userToUpdate.Close();

                                                ResetPasswordResponse passwordResponse = new ResetPasswordResponse
                                                {
                                                    userId = passwordObject.userId,
                                                    message = "",
                                                    username = samAccountName,
                                                    statusCode = 200,
                                                    success = true
                                                };
                                                passwordsResponse.Add(passwordResponse);

                                            }
                                            catch (Exception ex)
                                            {
                                                // Errors from Invoke arrive wrapped in
                                                // TargetInvocationException, while CommitChanges
                                                // errors arrive directly, so the inner exception is
                                                // used when there is one. Access errors map to
                                                // "Access Denied", COM and invalid-operation errors
                                                // map to a policy message, and anything else keeps
                                                // its own message after a fixed prefix.
                                                Exception realException = ex.InnerException ?? ex;
                                                string errorMessage = "";

                                                if (realException is UnauthorizedAccessException) errorMessage = "Access Denied";
                                                else if (realException is DirectoryServicesCOMException || realException is InvalidOperationException) errorMessage = "Password length or other password policy error";
                                                else errorMessage = "Password could not be changed. " + realException.Message;


                                                ResetPasswordResponse passwordResponse = new ResetPasswordResponse
                                                {
                                                    userId = passwordObject.userId,
                                                    message = errorMessage,
                                                    username = samAccountName,
                                                    statusCode = 500,
                                                    success = false
                                                };
                                                passwordsResponse.Add(passwordResponse);
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (ADServiceInvalidIdsException)
                {
                    adUtils.FillPasswordsNotFound(passwords, passwordsResponse);
                    return passwordsResponse;
                }
                adUtils.FillPasswordsNotFound(passwords, passwordsResponse);
            }
            return passwordsResponse;
        }

        /// <summary>
        /// Finds the account by GUID, then passes its distinguished name and the domain name to
        /// ADUtils.ChangePasswordByUser. A missing account throws UserNotFoundException before the
        /// try. Only PasswordException is translated to OperationException; other failures
        /// propagate unchanged.
        /// </summary>
        public void ChangePasswordByUser(string guid, string newPassword)
        {
            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain))
            {
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.Guid, guid))
                {
                    if (userPrincipal == null)
                    {
                        throw new UserNotFoundException(guid);
                    }
                    try
                    {
                        var currentDomain = _domainService.GetCurrentDomainPolicy();
                        ADUtils.ChangePasswordByUser(userPrincipal.DistinguishedName, newPassword, currentDomain.Name);
                    }
                    catch (PasswordException ex)
                    {
                        throw new OperationException("Password could not be changed. " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Lists organizational units under each start point taken from the configured OU file, or
        /// from whatever GetListFromFile yields without one. An empty entry, or one that
        /// createOuPath turns into an empty path, searches from the domain root. Start paths
        /// already searched are skipped, so the root is searched only once. With calculateUsers,
        /// only units that directly hold at least one user are returned, with that count; without
        /// it, every unit found is returned with TotalUsers 0. The JIT unit is left out unless
        /// includeJitOU is true.
        /// </summary>
        public IEnumerable<OrganizatinalUnit> GetOrganizationalUnits(bool calculateUsers, bool includeJitOU = false)
        {
            var adUnits = new List<OrganizatinalUnit>();

            var adUtils = new ADUtils();
            var adUserUtils = new ADUserUtils();

            var ouFilePath = _configuration.IsOusFileExist ? _configuration.GetOusFilePath : null;
            string[] filteredOusFile = adUtils.GetListFromFile(ouFilePath);
            string filter = adUtils.GetOrganizationalUnitFilter();

            CurrentDomainPolicy currentDomain = _domainService.GetCurrentDomainPolicy();
            var jitPath = GetJitPath(currentDomain).ToLower();

            var listOrgUnitsAdded = new List<string>();
            using (Domain domain = Domain.GetCurrentDomain())
            {
                foreach (var item in filteredOusFile)
                {
                    using (var entry = domain.GetDirectoryEntry())
                    {
                        try
                        {

                            // A failure here or anywhere below for one file entry is swallowed by
                            // the catch at the end of the loop body. A bad entry only drops that
                            // entry's units from the result.
                            var targetOU = adUtils.createOuPath(item);

                            if (item != "" && targetOU != "")
                            {
                                entry.Path = adUtils.CreateOuDomainPath(targetOU);
                            }

                            if (!listOrgUnitsAdded.Contains(entry.Path))
                            {
                                listOrgUnitsAdded.Add(entry.Path);
                                using (var searcher = new DirectorySearcher(entry, filter))
                                {
                                    searcher.PageSize = 1000;
                                    searcher.PropertiesToLoad.Add("distinguishedname");
                                    searcher.SearchScope = SearchScope.Subtree;
                                    using (var results = searcher.FindAll())
                                    {
                                        foreach (SearchResult ouResult in results) // For each OU
                                        {
                                            // Both sides are lower-cased, so the comparison with
                                            // the GetJitPath string ignores case; a result path
                                            // equal to it is the JIT unit.
                                            if (includeJitOU || ouResult.Path.ToLower() != jitPath)
                                            {
                                                using (var ouEntry = ouResult.GetDirectoryEntry())
                                                {
                                                    if (calculateUsers)
                                                    {
                                                        using (DirectorySearcher dirSearch = new DirectorySearcher(ouEntry))
                                                        {
                                                            var filterUser = adUtils.GetExcludedUserFilter();
                                                            dirSearch.Filter = "(&(objectClass=user)(objectCategory=Person)" + filterUser + ")";
                                                            // OneLevel counts only users directly inside this
                                                            // unit; users of child units are counted when the
                                                            // subtree search reaches those units.
                                                            // PropertyNamesOnly keeps the reply small because
                                                            // only the count is used.
                                                            dirSearch.SearchScope = SearchScope.OneLevel;
                                                            dirSearch.PageSize = 1000;
                                                            dirSearch.PropertyNamesOnly = true;
                                                            dirSearch.PropertiesToLoad.Add("userprincipalname");
                                                            using (var dirSearchResults = dirSearch.FindAll())//Get users of current OU
                                                            {
                                                                int users = dirSearchResults.Count;
                                                                // Include only OUs with users
                                                                if (users > 0)
                                                                {
                                                                    // Forward slashes in the name are escaped as "\/"
                                                                    // because "/" separates the server from the name in
                                                                    // an LDAP bind path, and OriginalName is later
                                                                    // turned back into such a path by
                                                                    // GetOrganizationalUnitPath. Example:
                                                                    // "OU=Sales/East,DC=corp" becomes
                                                                    // "OU=Sales\/East,DC=corp".
                                                                    string originalName = ouResult.Properties["distinguishedname"][0].ToString().Replace("/", @"\/");
                                                                    string parsedOu = adUserUtils.GetParsedOrganizationalUnit(originalName);

                                                                    var adUnit = new OrganizatinalUnit
                                                                    {
                                                                        Name = parsedOu,
                                                                        TotalUsers = users,
                                                                        OriginalName = originalName
                                                                    };
                                                                    adUnits.Add(adUnit);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {

                                                        string originalName = ouResult.Properties["distinguishedname"][0].ToString().Replace("/", @"\/");
                                                        string parsedOu = adUserUtils.GetParsedOrganizationalUnit(originalName);
                                                        var adUnit = new OrganizatinalUnit
                                                        {
                                                            Name = parsedOu,
                                                            TotalUsers = 0,
                                                            OriginalName = originalName
                                                        };
                                                        adUnits.Add(adUnit);
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }

                        }
                        catch (Exception)
                        {

                            continue;
                        }
                    }
                }
            }
            return adUnits;
        }

        /// <summary>
        /// Thin public entry to SearchADUsers; every parameter is passed through unchanged.
        /// </summary>
        public IEnumerable<IQPUser> GetAllUsers(IEnumerable<string> includedIds = null, IEnumerable<string> excludedIds = null, String filterText = "", IEnumerable<string> forceIncludeIds = null, IEnumerable<string> organizationalUnits = null, IEnumerable<string> securityGroups = null, bool calculateProperties = true)
        {
            return SearchADUsers(includedIds, excludedIds, filterText, forceIncludeIds, organizationalUnits, securityGroups, calculateProperties);
        }

        /// <summary>
        /// Binds the default entry, searches for a single id with the same filter builder as the
        /// list search, and parses the first hit. SecurityMasks asks the server to return the owner
        /// and DACL parts of the security descriptor with the result, so ParseLDAPUser can read
        /// them. No match yields null.
        /// </summary>
        private IQPUser SearchADUser(string id, bool calculateProperties = true)
        {
            IQPUser returnedUser = null;
            var adUtils = new ADUtils();

            using (var entry = new DirectoryEntry())
            {
                using (var searcher = adUtils.BuildUserSearcher(entry))
                {
                    searcher.Filter = adUtils.GetUsersFilter(new string[] { id }, null, "", null, null);
                    searcher.SecurityMasks = SecurityMasks.Owner | SecurityMasks.Dacl;
                    SearchResult result = searcher.FindOne();

                    if (result != null)
                    {
                        CurrentDomainPolicy currentDomain = _domainService.GetCurrentDomainPolicy();
                        returnedUser = adUtils.ParseLDAPUser(result, currentDomain, calculateProperties);
                    }
                }
            }
            return returnedUser;
        }


        /// <summary>
        /// Works in two modes. Without organizational units, one subtree search runs from the
        /// default entry; given security groups, their names are matched against GetSecurityGroups
        /// and the resulting paths go into the filter. With units, each name is matched against
        /// GetOrganizationalUnits(false, false), so the JIT unit cannot be selected. Each matched
        /// unit is then searched one level deep with no group condition, and securityGroups is
        /// ignored in this mode.
        /// </summary>
        private IEnumerable<IQPUser> SearchADUsers(IEnumerable<string> includedIds = null, IEnumerable<string> excludedIds = null, String filterText = "", IEnumerable<string> forceIncludeIds = null, IEnumerable<string> organizationalUnits = null, IEnumerable<string> securityGroups = null, bool calculateProperties = true)
        {
            var users = new List<IQPUser>();
            var adUtils = new ADUtils();

            IEnumerable<string> securityGroupsPath = new List<string>();

            CurrentDomainPolicy currentDomain = _domainService.GetCurrentDomainPolicy();

            //Si es string.Empty se refiere al arbol ou=Domain_name
            String searchPath = "";

            // A null list and an empty list are treated alike; both select the single domain-wide
            // search.
            if ((organizationalUnits?.Count() ?? 0) == 0)
            {
                if (securityGroups != null && securityGroups.Any())
                {
                    searchPath = "";
                    IEnumerable<SecurityGroup> allSecurityGroups = GetSecurityGroups();
                    securityGroupsPath = adUtils.GetSecurityGroupsMatchedPath(securityGroups, allSecurityGroups);
                }

                using (var entry = new DirectoryEntry(searchPath))
                {
                    using (var searcher = adUtils.BuildUserSearcher(entry))
                    {
                        searcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                        // Sorting by cn together with paging makes the server return results in
                        // name order. ParseLDAPUser may still drop an entry by returning null, and
                        // such entries are skipped.
                        searcher.Sort = new System.DirectoryServices.SortOption("cn", SortDirection.Ascending);
                        searcher.Filter = adUtils.GetUsersFilter(includedIds, excludedIds, filterText, forceIncludeIds, securityGroupsPath);
                        searcher.PageSize = 1000;
                        searcher.SecurityMasks = SecurityMasks.Owner | SecurityMasks.Dacl;
                        using (var results = searcher.FindAll())
                        {
                            // A new dictionary is created for each search and handed to every
                            // ParseLDAPUser call of that search. Whatever the parser records in it
                            // is shared within one result set only; the unit branch starts a fresh
                            // one for each unit.
                            Dictionary<string, bool> cachedKeys = new Dictionary<string, bool>();

                            foreach (SearchResult result in results)
                            {
                                IQPUser user = adUtils.ParseLDAPUser(result, currentDomain, calculateProperties, cachedKeys);
                                if (user != null)
                                    users.Add(user);
                            }
                        }
                    }
                }
                return users;
            }

            IEnumerable<OrganizatinalUnit> organizationalUnitsValues = GetOrganizationalUnits(false, false);
            IEnumerable<string> matchedOrganizationalUnits = adUtils.GetOriginalOrganizationalUnitName(organizationalUnits, organizationalUnitsValues);

            foreach (var organizationalUnit in matchedOrganizationalUnits)
            {
                searchPath = adUtils.GetOrganizationalUnitPath(organizationalUnit, currentDomain.Name);

                using (var entry = new DirectoryEntry(searchPath))
                {

                    using (var searcher = adUtils.BuildUserSearcher(entry))
                    {
                        searcher.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
                        searcher.Sort = new System.DirectoryServices.SortOption("cn", SortDirection.Ascending);
                        searcher.Filter = adUtils.GetUsersFilter(includedIds, excludedIds, filterText, forceIncludeIds, null);
                        searcher.PageSize = 1000;
                        searcher.SecurityMasks = SecurityMasks.Owner | SecurityMasks.Dacl;
                        using (var results = searcher.FindAll())
                        {

                            Dictionary<string, bool> cachedKeys = new Dictionary<string, bool>();

                            foreach (SearchResult result in results)
                            {
                                IQPUser user = adUtils.ParseLDAPUser(result, currentDomain, calculateProperties, cachedKeys);
                                if (user != null)
                                    users.Add(user);
                            }
                        }
                    }

                }

            }
            return users;
        }

        /// <summary>
        /// Returns users whose password expires within the next intervalDays days. Only users with
        /// an expiration date are considered, and the window includes both ends but excludes zero.
        /// Example: intervalDays 7 keeps users with 1 to 7 days left and drops those with 0 or 8.
        /// </summary>
        public UserPasswordExpirationResponse GetUsersByDaysToExpire(int intervalDays)
        {
            var adUtils = new ADUtils();
            var currentDomain = _domainService.GetCurrentDomainPolicy();
            var passwordExpirationResponse = new UserPasswordExpirationResponse();

            using (var entry = new DirectoryEntry())
            {
                using (var searcher = adUtils.BuildUserSearcherUsersNextToExpire(entry))
                {
                    searcher.Filter = adUtils.GetUsersNextToExpireFilter();
                    searcher.PageSize = 1000;
                    searcher.SecurityMasks = SecurityMasks.Owner | SecurityMasks.Dacl;
                    using (var results = searcher.FindAll())
                    {
                        var receivedUsersToNotify = new List<UserNotificationPasswordExpire>();
                        foreach (SearchResult result in results)
                        {
                            var user = adUtils.ParseLDAPUserUsersWillExpire(result, currentDomain);
                            if (user.PasswordExpirationDate != null)
                            {
                                if (user.PasswordExpirationDate != null)
                                {
                                    int remainingDays = adUtils.GetRemainingDaysToExpire(user.PasswordExpirationDate);
                                    var notificationUser = new UserNotificationPasswordExpire(user.Id.ToString(), user.PasswordExpirationDate, remainingDays);
                                    if (remainingDays >= 1 && remainingDays <= intervalDays)
                                    {
                                        receivedUsersToNotify.Add(notificationUser);
                                    }
                                }
                            }
                        }
                        passwordExpirationResponse.Users = receivedUsersToNotify;
                    }
                }
            }
            return passwordExpirationResponse;
        }

        public IEnumerable<SecurityGroup> GetSecurityGroups(bool excludeDefaultSecurityGroups = false)
        {
            var adUtils = new ADUtils();
            var adSecurityGroups = new List<SecurityGroup>();

            var securityGroupsFilePath = _configuration.IsSecurityGroupsFileExist ? _configuration.GetSecurityGroupsFilePath : null;
            string[] filteredSecurityGroupsFile = adUtils.GetListFromFile(securityGroupsFilePath);

            using (var entry = new DirectoryEntry())
            {
                using (var searcher = new DirectorySearcher(entry))
                {
                    searcher.Filter = adUtils.GetSecurityGroupFilter(filteredSecurityGroupsFile, excludeDefaultSecurityGroups);
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.PageSize = 1000;

                    using (var results = searcher.FindAll())
                    {
                        foreach (SearchResult item in results)
                        {
                            using (var groupEntry = item.GetDirectoryEntry())
                            {
                                var name = groupEntry.Name.Replace("CN=", "");
                                var securityGroup = new SecurityGroup
                                {
                                    Name = name,
                                    Path = groupEntry.Path.Substring(groupEntry.Path.IndexOf("CN="))
                                };

                                if (excludeDefaultSecurityGroups)
                                {
                                    int folderIndex = adUtils.GetCNIndex(groupEntry.Path);

                                    if (folderIndex >= 0)
                                    {
                                        if (adUtils.IsDefaultSecurityGroup(groupEntry.Path, folderIndex))
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            adSecurityGroups.Add(securityGroup);
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        adSecurityGroups.Add(securityGroup);
                                        continue;
                                    }
                                }
                                else
                                {
                                    adSecurityGroups.Add(securityGroup);
                                }
                            }
                        }
                    }
                }
            }

            return adSecurityGroups;
        }

        /// <summary>
        /// Resolves the group under the root distinguished name and returns its members, following
        /// nested groups when searchRecursively is true. Any failure, including a group that
        /// FindByIdentity does not find, is swallowed and yields null. Callers must check for null
        /// rather than catch.
        /// </summary>
        public PrincipalSearchResult<Principal> GetGroupMembers(string groupName, bool searchRecursively = false)
        {
            try
            {
                var rootDN = _domainService.GetRootDN();
                var ctx = _domainService.GetPrincipalContext(rootDN);
                var group = GroupPrincipal.FindByIdentity(ctx, groupName);
                return group.GetMembers(searchRecursively);
            }
            catch (Exception ex)
            {
                return null;
            }

        }

        /// <summary>
        /// Runs the domain-wide mode of SearchADUsers, with no units and no groups. Any failure is
        /// rethrown as a plain Exception with a prefixed message, so the original exception type is
        /// lost.
        /// </summary>
        public IEnumerable<IQPUser> FindGlobalUsers(IEnumerable<string> included, IEnumerable<string> excluded = null, string filterText = "")
        {
            var searchResults = new List<IQPUser>();
            try
            {
                searchResults = SearchADUsers(included, excluded, filterText).ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Error onGlobalQuery: " + ex.Message);
            }
            return searchResults;
        }

        /// <summary>
        /// The lookup is delegated to the domain service under the root distinguished name and may
        /// return null; GetUserPrincipal turns that null into an exception.
        /// </summary>
        private UserPrincipal FindUser(string userName)
        {
            var rootDN = _domainService.GetRootDN();
            return _domainService.FindUserPrincipal(userName, rootDN);
        }

        /// <summary>
        /// Lists managed service accounts found by a subtree search with the ADUtils MSA filter.
        /// The name strips "CN=" as for security groups, and the path is cut at the first "CN=" to
        /// drop the bind prefix. sAMAccountName and description come from the search result, while
        /// the GUID comes from the bound entry.
        /// </summary>
        public IEnumerable<ManagedServiceAccount> GetMSAs()
        {
            var adUtils = new ADUtils();
            var managedServiceAccounts = new List<ManagedServiceAccount>();

            using (var entry = new DirectoryEntry())
            {
                using (var searcher = new DirectorySearcher(entry))
                {
                    searcher.Filter = adUtils.GetMSAFilter();
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.PageSize = 1000;

                    using (var results = searcher.FindAll())
                    {
                        foreach (SearchResult item in results)
                        {
                            using (var msaEntry = item.GetDirectoryEntry())
                            {
                                var name = msaEntry.Name.Replace("CN=", "");
                                var managedServiceAccount = new ManagedServiceAccount
                                {
                                    Name = name,
                                    SamAccountName = item.GetPropertyValue("samaccountname"),
                                    Description = item.GetPropertyValue("description"),
                                    Path = msaEntry.Path.Substring(msaEntry.Path.IndexOf("CN=")),
                                    Guid = msaEntry.Guid
                                };

                                managedServiceAccounts.Add(managedServiceAccount);
                            }
                        }
                    }
                }
            }

            return managedServiceAccounts;
        }

        /// <summary>
        /// Membership is checked recursively, so a user who belongs to the group only through a
        /// nested group counts as a member and is not added directly. Names are compared by
        /// sAMAccountName, ignoring case.
        /// </summary>
        public void AddUserToGroup(string userName, string groupName)
        {
            var rootDN = _domainService.GetRootDN();

            using (PrincipalContext context = _domainService.GetPrincipalContext(rootDN))
            {
                var existingGroup = GroupPrincipal.FindByIdentity(context, groupName);
                bool isMemberOf = existingGroup.GetMembers(true).Where(member => member.SamAccountName.ToLower().Equals(userName.ToLower())).Any();
                if (!isMemberOf)
                {
                    existingGroup.Members.Add(context, IdentityType.SamAccountName, userName);
                    existingGroup.Save();
                }
            }
        }

        /// <summary>
        /// Unlike AddUserToGroup, only direct members are checked, which matches what
        /// Members.Remove can remove. A user who is a member only through nesting is left
        /// untouched.
        /// </summary>
        public void RemoveUserFromGroup(string userName, string groupName)
        {
            var rootDN = _domainService.GetRootDN();

            using (var context = _domainService.GetPrincipalContext(rootDN))
            {
                var userExistingGroup = GroupPrincipal.FindByIdentity(context, groupName);

                bool isMember = userExistingGroup.GetMembers(false).Where(member => member.SamAccountName.ToLower().Equals(userName.ToLower())).Any();
                if (isMember)
                {
                    userExistingGroup.Members.Remove(context, IdentityType.SamAccountName, userName);
                    userExistingGroup.Save();
                }
            }
        }

        /// <summary>
        /// Loads every managed service account and matches by case-sensitive substring of the name.
        /// For example, "svc" is true when an account named "svc-web" exists.
        /// </summary>
        public bool MSAExists(String MSAName)
        {
            return GetMSAs().ToList().Exists(msa => msa.Name.Contains(MSAName));
        }

        /// <summary>
        /// Creates the unit under the domain root and commits it, then rebinds it through its full
        /// path to apply the delete protection. A failure in either step is wrapped in JitException
        /// with the original's inner exception. If the protection step fails, the unit stays
        /// created without it.
        /// </summary>
        private void CreateJitOU(CurrentDomainPolicy currentDomain)
        {
            try
            {
                using (var entry = new DirectoryEntry("LDAP://" + currentDomain.Name + "/" + currentDomain.DistinguishedName))
                {
                    using (var orgUnit = entry.Children.Add("OU=" + JustInTimeOU, "organizationalUnit"))
                    {
                        orgUnit.Properties["description"].Value = JustInTimeOUDescription;
                        orgUnit.CommitChanges();
                    }
                }

                using (var orgUnit = new DirectoryEntry(GetJitPath(currentDomain)))
                {
                    SetProtectADObject(orgUnit);
                }
            }
            catch (Exception ex)
            {
                throw new JitException(ErrorMessages.JitCreateOuFailed, ex.InnerException);
            }
        }

        /// <summary>
        /// Adds two explicit deny rules for Everyone: Delete and DeleteTree on the unit itself, and
        /// DeleteChild on its parent so the unit cannot be deleted from there. Each rule is added
        /// only when no explicit Everyone rule with the same rights, or with all three delete
        /// rights combined, is already present; inherited rules are not checked. RefreshCache runs
        /// first so ObjectSecurity reflects the server's current descriptor, which matters right
        /// after the unit is created.
        /// </summary>
        private static void SetProtectADObject(DirectoryEntry ent)
        {
            using (var parentEntry = new DirectoryEntry(ent.Parent.Path))
            {
                ent.RefreshCache();
                parentEntry.RefreshCache();

                try
                {
                    // New rules are built on the translated SID, but existing rules are read back
                    // as NTAccount names. That is why the checks below compare
                    // IdentityReference.Value with "Everyone".
                    var everyoneSID = new NTAccount("Everyone").Translate(typeof(SecurityIdentifier));
                    var denyRuleDelete = new ActiveDirectoryAccessRule(everyoneSID, ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteTree, AccessControlType.Deny);
                    var denyRuleDeleteChild = new ActiveDirectoryAccessRule(everyoneSID, ActiveDirectoryRights.DeleteChild, AccessControlType.Deny);

                    //Add deny delete permission for every user on the organizational unit
                    ActiveDirectorySecurity oacl = ent.ObjectSecurity;

                    bool DenyAlreadyExists = false;
                    //Check if the deny already exists
                    foreach (ActiveDirectoryAccessRule rule in oacl.GetAccessRules(true, false, typeof(NTAccount)))
                    {
                        if (rule.IdentityReference.Value == "Everyone")
                        {
                            if (rule.ActiveDirectoryRights == (ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteTree))
                            {
                                DenyAlreadyExists = true;
                                break;
                            }
                            if (rule.ActiveDirectoryRights == (ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteChild | ActiveDirectoryRights.DeleteTree))
                            {
                                DenyAlreadyExists = true;
                                break;
                            }
                        }
                    }
                    //Add the permission if doesn't exists
                    if (!DenyAlreadyExists)
                    {
                        oacl.AddAccessRule(denyRuleDelete);
                        // Each descriptor is committed on its own entry, and only when its rule
                        // was missing. Running this again on an already protected unit writes
                        // nothing.
                        ent.CommitChanges();
                    }

                    //Add deny deletechild on parent organizational unit to the Jit organizational unit
                    ActiveDirectorySecurity parentOacl = parentEntry.ObjectSecurity;
                    bool parentDenyAlreadyExists = false;
                    //Check if the deny deletechild already exists on parent unit
                    foreach (ActiveDirectoryAccessRule rule in parentOacl.GetAccessRules(true, false, typeof(NTAccount)))
                    {
                        if (rule.IdentityReference.Value == "Everyone")
                        {
                            if (rule.ActiveDirectoryRights == ActiveDirectoryRights.DeleteChild)
                            {
                                parentDenyAlreadyExists = true;
                                break;
                            }
                            if (rule.ActiveDirectoryRights == (ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteChild | ActiveDirectoryRights.DeleteTree))
                            {
                                parentDenyAlreadyExists = true;
                                break;
                            }
                        }
                    }
                    //Add the permission if doesn't exists
                    if (!parentDenyAlreadyExists)
                    {
                        parentOacl.AddAccessRule(denyRuleDeleteChild);
                        parentEntry.CommitChanges();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a failed Translate or a commit refused for lack of
                    // rights, surfaces as one Exception naming the entry path. CreateJitOU in turn
                    // wraps it in JitException.
                    throw new Exception($"Error protecting object {ent.Path}", ex);
                }
            }
        }

        /// <summary>
        /// Serverless distinguished name of the unit, for example "OU=Just In Time
        /// Accounts,DC=corp,DC=example,DC=com". It serves as the container of JIT principal
        /// contexts and as the input to the existence check.
        /// </summary>
        private string GetJitOrganizationalUnit(CurrentDomainPolicy currentDomain)
        {
            return "OU=" + JustInTimeOU + "," + currentDomain.DistinguishedName;
        }

        /// <summary>
        /// Creates one temporary account directly in the JIT unit and puts it in one named group.
        /// The steps run in this order: reject a sAMAccountName that exists anywhere in the domain,
        /// require the group, create the unit if needed, save the account, then add it to the
        /// group. The account is enabled, its password never expires and the user cannot change it,
        /// and it expires expirationInMinutes from now. A group failure propagates while the saved
        /// account stays in place; the multi-group creators delete it in that case.
        /// </summary>
        IQPUser IUserService.CreateUser(string userName, string displayName, string password, string privilegedGroup, int expirationInMinutes)
        {
            var currentDomain = _domainService.GetCurrentDomainPolicy();
            var adUtils = new ADUtils();

            using (var principalContext = new PrincipalContext(ContextType.Domain))
            {
                if (UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName) != null)
                    throw new JitException(ErrorMessages.JitAlreadyExistsError);

                if (!PrivilegedGroupExists(privilegedGroup))
                    throw new JitException(string.Format(ErrorMessages.JitCreateSgFailed, privilegedGroup));
                string orgUnit = GetJitOrganizationalUnit(currentDomain);

                if (!OrganizationalUnitExists(orgUnit, true))
                    CreateJitOU(currentDomain);

                // Because this context's container is the JIT unit, Save creates the new account
                // inside that unit.
                using (var jitPrincipalContext = new PrincipalContext(ContextType.Domain, null, orgUnit))
                {
                    var expirationTime = DateTime.Now.AddMinutes(expirationInMinutes);
                    var newUser = new UserPrincipal(jitPrincipalContext)
                    {
                        SamAccountName = userName,
                        UserPrincipalName = userName + "@" + currentDomain.Name,
                        PasswordNeverExpires = true,
                        Enabled = true,
                        UserCannotChangePassword = true,
                        Description = "Telmevo Cybersecurity JIT account",
                        DisplayName = displayName,
                        AccountExpirationDate = expirationTime
                    };

                    newUser.SetPassword(password);

                    try
                    {
                        newUser.Save();
                    }
                    catch (Exception ex)
                    {
                        string error = ErrorMessages.JitGenericCreationError;
                        // The save error is matched by message text, so only that exact English
                        // message maps to the already-exists error; every other failure becomes
                        // the generic creation error.
                        if (ex.Message.Contains("The object already exists"))
                            error = ErrorMessages.JitAlreadyExistsError;

                        throw new JitException(error, ex.InnerException);
                    }

                    AddUserToPrivilegedGroup(newUser.SamAccountName, privilegedGroup);

                    return adUtils.ParseUserPrincipalToIQPUser(newUser, currentDomain, true);
                }

            }
        }

        /// <summary>
        /// Existence is tested by a serverless LDAP bind of the distinguished name passed in, which
        /// callers build with GetJitOrganizationalUnit.
        /// </summary>
        private bool OrganizationalUnitExists(string organizationalUnit, bool includeJitOU)
        {
            // The unit is bound by its distinguished name, so an OU file that leaves it out of the
            // unit list does not hide it.
            return DirectoryEntry.Exists("LDAP://" + organizationalUnit);
        }

        /// <summary>
        /// FindByIdentity without an identity type accepts several forms, such as name,
        /// sAMAccountName or SID. A value that matches in any of those forms counts as an existing
        /// group.
        /// </summary>
        private bool PrivilegedGroupExists(string privilegedGroup)
        {
            using (var context = new PrincipalContext(ContextType.Domain))
            {
                using (var groupInfo = GroupPrincipal.FindByIdentity(context, privilegedGroup))
                {
                    if (groupInfo != null)
                        return true;
                    return false;
                }
            }
        }

        /// <summary>
        /// Finds the account only inside the JIT unit and the group anywhere in the domain, and
        /// adds the account when it is not already a member. A missing group becomes JitException.
        /// Any other failure, including an account not found in the unit, is wrapped as the
        /// group-conflict JitException. A JitException passes through unchanged, recognised by its
        /// type name.
        /// </summary>
        private void AddUserToPrivilegedGroup(string samAccountName, string privilegedGroup)
        {
            try
            {
                var currentDomain = _domainService.GetCurrentDomainPolicy();
                string orgUnit = GetJitOrganizationalUnit(currentDomain);

                using (var jitPrincipalContext = new PrincipalContext(ContextType.Domain, null, orgUnit))
                {
                    using (var user = UserPrincipal.FindByIdentity(jitPrincipalContext, IdentityType.SamAccountName, samAccountName))
                    {
                        using (var groupContext = new PrincipalContext(ContextType.Domain))
                        using (GroupPrincipal groupInfo = GroupPrincipal.FindByIdentity(groupContext, privilegedGroup))
                        {
                            if (groupInfo != null)
                            {
                                if (!user.IsMemberOf(groupInfo))
                                {
                                    groupInfo.Members.Add(user);
                                    groupInfo.Save();
                                }
                            }
                            else
                            {
                                throw new JitException(string.Format(ErrorMessages.JitSecGroupNotExistsError, privilegedGroup));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType().Name == "JitException")
                    throw ex;
                throw new JitException(ErrorMessages.JitSecGroupConflictError, ex);
            }
        }

        /// <summary>
        /// Reconciles the account's groups with the requested names, then adds each requested group
        /// the account lacks. A missing group is collected instead of thrown; JitException follows
        /// only when the count of missing groups equals the count requested. Example: A, B and C
        /// are requested for an account holding none, and A and B do not exist; C is still added
        /// and nothing is raised. An empty request makes both counts zero and throws. An account
        /// not found in the unit ends without error when the request is non-empty.
        /// </summary>
        private void AddUserToPrivilegedGroup(string samAccountName, List<string> privilegedGroups)
        {
            // Copy of the full request, taken before privilegedGroups is replaced by the
            // still-missing subset. The all-missing test compares against it, so if A and B are
            // already held and only C is missing, one error against three requested raises
            // nothing.
            List<string> privilegedGroupsAllGroups = privilegedGroups.ToList();
            List<string> errorList = new List<string>();

            try
            {
                var currentDomain = _domainService.GetCurrentDomainPolicy();
                string orgUnit = GetJitOrganizationalUnit(currentDomain);

                using (var jitPrincipalContext = new PrincipalContext(ContextType.Domain, null, orgUnit))
                {
                    using (var user = UserPrincipal.FindByIdentity(jitPrincipalContext, IdentityType.SamAccountName, samAccountName))
                    {
                        if (user != null)
                        {
                            privilegedGroups = CompareAndDeleteGroups(user, privilegedGroups);
                            foreach (string privilegedGroup in privilegedGroups)
                            {
                                using (var groupContext = new PrincipalContext(ContextType.Domain))
                                using (GroupPrincipal groupInfo = GroupPrincipal.FindByIdentity(groupContext, privilegedGroup))
                                {
                                    if (groupInfo != null)
                                    {
                                        if (!user.IsMemberOf(groupInfo))
                                        {
                                            groupInfo.Members.Add(user);
                                            groupInfo.Save();
                                        }
                                    }
                                    else
                                    {
                                        errorList.Add(privilegedGroup);
                                    }
                                }
                            }
                        }
                    }
                }

                if (errorList.Count == privilegedGroupsAllGroups.Count)
                {
                    var group = string.Join(",", errorList);
                    throw new JitException(string.Format(ErrorMessages.JitSecGroupNotExistsErrorNotCreated, group));
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType().Name == "JitException")
                    throw ex;
                throw new JitException(ErrorMessages.JitSecGroupConflictErrorNotCreated, ex);
            }
        }
        /// <summary>
        /// SID counterpart of the list overload: after reconciliation it adds the account to each
        /// requested group and throws only when every requested entry is missing. The error text
        /// names the missing entries through AdSecurityGroupsSidMapping, and entries without a key
        /// in that mapping are left out of the text.
        /// </summary>
        private void AddUserToPrivilegedGroupsUsingSIDs(string samAccountName, List<string> privilegedGroupSIDs)
        {
            List<string> privilegedGroupsAllGroupsSIDs = privilegedGroupSIDs.ToList();
            List<string> errorList = new List<string>();

            try
            {
                var currentDomain = _domainService.GetCurrentDomainPolicy();
                string orgUnit = GetJitOrganizationalUnit(currentDomain);

                using (var jitPrincipalContext = new PrincipalContext(ContextType.Domain, null, orgUnit))
                {
                    using (var user = UserPrincipal.FindByIdentity(jitPrincipalContext, IdentityType.SamAccountName, samAccountName))
                    {
                        if (user != null)
                        {
                            errorList = AddUserToPrivilegedGroups(user, privilegedGroupSIDs, errorList, currentDomain.Name);
                        }
                    }
                }

                if (errorList.Count == privilegedGroupsAllGroupsSIDs.Count)
                {
                    var group = string.Join(",", errorList.Where(key => global::Core.Configuration.Constants.AdSecurityGroupsSidMapping.ContainsKey(key)).Select(key => global::Core.Configuration.Constants.AdSecurityGroupsSidMapping[key]).ToList());
                    throw new JitException(string.Format(ErrorMessages.JitSecGroupNotExistsErrorNotCreated, group));
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType().Name == "JitException")
                    throw ex;
                throw new JitException(ErrorMessages.JitSecGroupConflictErrorNotCreated, ex);
            }
        }

        /// <summary>
        /// Works out the domain SID once, reconciles the account's groups by SID, then resolves
        /// each still-missing entry. Entries containing "domain" are rebuilt as the domain SID, a
        /// "-" and the relative id GetRid extracts; other entries are used as given. FindByIdentity
        /// without a type resolves a SID string, and entries that do not resolve go into errorList
        /// in their original form.
        /// </summary>
        private List<String> AddUserToPrivilegedGroups(UserPrincipal user, List<String> privilegedGroupSIDs, List<string> errorList, string domainName)
        {
            string domainSid = ADUtils.GetDomainSid(domainName);

            privilegedGroupSIDs = CompareAndDeleteGroupsUsingSIDs(user, privilegedGroupSIDs, domainSid);

            foreach (string privilegedGroupSId in privilegedGroupSIDs)
            {
                string groupSid = privilegedGroupSId;
                if (privilegedGroupSId.Contains("domain")) //Domain Admin, Domain Users : are domain and rid sids
                {
                    var rid = ADUtils.GetRid(privilegedGroupSId);
                    groupSid = domainSid + "-" + rid;
                }

                using (var groupContext = new PrincipalContext(ContextType.Domain))
                using (GroupPrincipal groupInfo = GroupPrincipal.FindByIdentity(groupContext, groupSid))
                {
                    if (groupInfo != null)
                    {
                        if (!user.IsMemberOf(groupInfo))
                        {
                            groupInfo.Members.Add(user);
                            groupInfo.Save();
                        }
                    }
                    else
                    {
                        errorList.Add(privilegedGroupSId);
                    }
                }
            }
            return errorList;
        }

        /// <summary>
        /// Compares by group name, case-sensitively through Except. Example: the account is in
        /// "Domain Users", "X" and "A", and "A" and "B" are requested; "X" is removed, "Domain
        /// Users" is kept, and only "B" is returned to be added. An account with no groups gets the
        /// request back unchanged, and nothing is removed.
        /// </summary>
        private List<String> CompareAndDeleteGroups(UserPrincipal user, List<String> privilegedGroups)
        {
            var groups = user.GetGroups();
            var userGroupNames = groups.Select(g => g.Name).ToList();

            if (userGroupNames.Count == 0)
            {
                return privilegedGroups; //If user does not have any group      
            }

            //Get groups that user does not have
            var groupsToAdd = privilegedGroups.Except(userGroupNames).ToList();

            //Get groups that user has but it shouldn't
            var groupsToRemove = userGroupNames.Except(privilegedGroups).ToList();
            // Kept even when not requested, so reconciliation never takes the account out of that
            // group.
            groupsToRemove.Remove("Domain Users");

            //Delete groups
            if (groupsToRemove.Count > 0)
            {
                foreach (GroupPrincipal group in groups)
                {
                    if (groupsToRemove.Contains(group.Name))
                    {
                        group.Members.Remove(user);
                        group.Save();
                    }
                }
            }

            return groupsToAdd;
        }

        /// <summary>
        /// Returns the still-missing entries in their original form, not the resolved SIDs, because
        /// AddUserToPrivilegedGroups resolves domain-relative entries itself and reports failures
        /// by the original keys. An entry E containing "domain" is compared as domainSid + "-" +
        /// GetRid(E), and E itself is returned when the account lacks that SID. The index-based
        /// Where relies on requestedSIDs being built in the same order as the request.
        /// </summary>
        private List<String> CompareAndDeleteGroupsUsingSIDs(UserPrincipal user, List<String> privilegedGroupSIDs, string domainSid)
        {
            var groups = user.GetGroups();
            var userGroupSIDs = groups.Select(g => g.Sid.ToString()).ToList();

            if (userGroupSIDs.Count == 0)
            {
                return privilegedGroupSIDs; //If user does not have any group      
            }

            // Domain-relative entries are compared by the SID they stand for in this domain.
            var requestedSIDs = privilegedGroupSIDs.Select(sid => sid.Contains("domain") ? domainSid + "-" + ADUtils.GetRid(sid) : sid).ToList();

            //Get groups that user does not have
            var groupsToAdd = privilegedGroupSIDs.Where((sid, index) => !userGroupSIDs.Contains(requestedSIDs[index])).ToList();

            //Get groups that user has but it shouldn't
            var groupsToRemove = userGroupSIDs.Except(requestedSIDs).ToList();
            // The SID formed from the domain SID and "-513" is kept off the removal list whatever
            // the request, so this method never takes the account out of that group.
            groupsToRemove.Remove(domainSid + "-513");

            //Delete groups
            if (groupsToRemove.Count > 0)
            {
                foreach (GroupPrincipal group in groups)
                {
                    if (groupsToRemove.Contains(group.Sid.ToString()))
                    {
                        group.Members.Remove(user);
                        group.Save();
                    }
                }
            }

            return groupsToAdd;
        }


        /// <summary>
        /// Finds the account in the JIT unit and goes through every group GetAuthorizationGroups
        /// returns for it, trying to remove the account and save. A group whose removal or save
        /// throws is skipped. The flag is set after the first group saved without error. Any
        /// failure outside the loop is wrapped as the group-conflict JitException, and a
        /// JitException passes through unchanged.
        /// </summary>
        private void RemoveUserFromAllPrivilegedGroups(string samAccountName)
        {
            try
            {
                var currentDomain = _domainService.GetCurrentDomainPolicy();
                string orgUnit = GetJitOrganizationalUnit(currentDomain);
                using (PrincipalContext context = new PrincipalContext(ContextType.Domain, null, orgUnit))
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, samAccountName))
                    {
                        using (PrincipalSearchResult<Principal> groups = user.GetAuthorizationGroups())
                        {
                            bool hasAuthorizationGroups = false;
                            foreach (GroupPrincipal privilegedGroup in groups)
                            {
                                if (privilegedGroup != null)
                                {
                                    try
                                    {
                                        //Removing security groups will fail
                                        privilegedGroup.Members.Remove(user);
                                        privilegedGroup.Save();

                                        if (!hasAuthorizationGroups)
                                            hasAuthorizationGroups = true;
                                    }
                                    catch
                                    {
                                        continue;
                                    }

                                }
                                else
                                {
                                    throw new JitException(string.Format(ErrorMessages.JitSecGroupNotExistsError, privilegedGroup));
                                }
                            }

                            // If not a single group could be removed, disabling is reported as
                            // failed for this account, even though the account flags were already
                            // committed by the caller.
                            if (!hasAuthorizationGroups)
                            {
                                throw new JitException(ErrorMessages.JitDisabledFailed);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType().Name == "JitException")
                    throw ex;
                throw new JitException(ErrorMessages.JitSecGroupConflictError, ex);
            }
        }

        /// <summary>
        /// Searches all users of the domain, not only the JIT unit, and stops at the first whose
        /// GUID string matches, ignoring case. For that user it logs the session off, deletes the
        /// profile by SID captured beforehand, and then deletes the account, returning its
        /// sAMAccountName. No match throws UserNotFoundException.
        /// </summary>
        public string DeleteJITUser(string guid)
        {
            string samAccountName = "";

            using (var context = new PrincipalContext(ContextType.Domain))
            {
                using (var userPrincipal = new UserPrincipal(context))
                {
                    using (var user = new PrincipalSearcher(userPrincipal).FindAll().Cast<UserPrincipal>().FirstOrDefault(x => x.Guid.ToString().Equals(guid, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (user != null)
                        {
                            samAccountName = user.SamAccountName;
                            var userSID = user.Sid;
                            var userAccountHelper = new UserAccountHelper();
                            userAccountHelper.LogOffUser(samAccountName);
                            userAccountHelper.DeleteProfile(userSID.ToString());
                            user.Delete();
                        }
                        else
                        {
                            throw new UserNotFoundException(guid);
                        }
                    }
                }
            }
            return samAccountName;
        }

        /// <summary>
        /// Has the local machine pull one account from sourceServer with the Sync-ADObject cmdlet
        /// in a fresh runspace. The object is named CN=&lt;samAccountName&gt; inside the JIT unit,
        /// so an account whose common name differs, or one outside that unit, is not matched. An
        /// exception from Invoke is rethrown after the runspace is disposed. The method returns
        /// true otherwise and never returns false.
        /// </summary>
        public bool ReplicateAccountFromServer(string samAccountName, string sourceServer)
        {
            var currentDomain = _domainService.GetCurrentDomainPolicy();
            string accountDN = "CN=" + samAccountName + ",OU=Just In Time Accounts," + currentDomain.DistinguishedName;
            Runspace runspace = RunspaceFactory.CreateRunspace();
            // Open Runspace    
            runspace.Open();

            Pipeline pipeline = runspace.CreatePipeline();

            // Create the replication command with its parameters
            var syncCommand = new Command("Sync-ADObject");
            syncCommand.Parameters.Add("Object", accountDN);
            syncCommand.Parameters.Add("Source", sourceServer);
            syncCommand.Parameters.Add("Destination", Environment.MachineName);
            // Add the command to the pipeline  
            pipeline.Commands.Add(syncCommand);
            // Execute the pipeline   
            try
            {
                pipeline.Invoke();
            }
            catch
            {
                runspace.Dispose();
                throw;
            }

            // Errors the cmdlet writes without stopping leave Invoke returning normally, so they
            // are checked here. They are joined one per line, printed to the console and thrown as
            // a single Exception.
            if (pipeline.HadErrors)
            {
                List<string> errorMessages = new List<string>();
                foreach (var error in pipeline.Error.ReadToEnd())
                {
                    errorMessages.Add($"Error: {error}");
                }

                string formattedErrors = string.Join(Environment.NewLine, errorMessages);
                Console.WriteLine(formattedErrors);
                runspace.Close();
                throw new Exception(formattedErrors);
            }
            // Close Runspace
            runspace.Close();
            return true;
        }

        /// <summary>
        /// Reports the recycle-bin optional feature as enabled when the script finds it with at
        /// least one enabled scope. Each error-stream record is sent to Sentry and the answer
        /// becomes false. An exception is also captured and gives false, as does a first result
        /// that is not a boolean, so false can mean either disabled or unknown.
        /// </summary>
        public bool IsRecycleBinEnabled()
        {
            using (PowerShell powerShellInstance = System.Management.Automation.PowerShell.Create())
            {
                try
                {
                    // Import the Active Directory module
                    powerShellInstance.AddScript("Import-Module ActiveDirectory");

                    // Check if the Recycle Bin feature is enabled
                    powerShellInstance.AddScript(@"
                        # Get the Recycle Bin Feature
                        $recycleBinFeature = Get-ADOptionalFeature -Filter {Name -eq 'Recycle Bin Feature'}
    
                        # Check if the Recycle Bin feature is enabled
                        if ($recycleBinFeature -and $recycleBinFeature.EnabledScopes.Count -gt 0) 
                        { 
                            $true 
                        } 
                        else 
                        { 
                            $false 
                        }
                    ");

                    // Invoke the PowerShell script
                    var result = powerShellInstance.Invoke();

                    // Check for errors
                    if (powerShellInstance.HadErrors)
                    {
                        foreach (var error in powerShellInstance.Streams.Error)
                        {
                            SentrySdk.CaptureException(error.Exception);
                        }
                        return false;
                    }

                    // Parse the result
                    if (result.Count > 0 && result[0].BaseObject is bool)
                    {
                        return (bool)result[0].BaseObject;
                    }
                }
                catch (Exception ex)
                {
                    SentrySdk.CaptureException(ex);
                }

                return false;
            }
        }

        /// <summary>
        /// Same creation sequence as the single-group CreateUser, but the groups are not checked
        /// beforehand. When group reconciliation throws, the account just saved is deleted before
        /// the exception is rethrown, so a failed call leaves no account behind. The list overload
        /// throws only when every requested group is missing, so a partly resolvable list still
        /// yields an account holding the groups that exist.
        /// </summary>
        IQPUser IUserService.CreateUserWithMultiGroup(string userName, string displayName, string password, List<string> privilegedGroups, int expirationInMinutes)
        {
            var currentDomain = _domainService.GetCurrentDomainPolicy();
            var adUtils = new ADUtils();

            using (var principalContext = new PrincipalContext(ContextType.Domain))
            {
                if (UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName) != null)
                    throw new JitException(ErrorMessages.JitAlreadyExistsError);

                string orgUnit = GetJitOrganizationalUnit(currentDomain);

                if (!OrganizationalUnitExists(orgUnit, true))
                    CreateJitOU(currentDomain);


                using (var jitPrincipalContext = new PrincipalContext(ContextType.Domain, null, orgUnit))
                {
                    var expirationTime = DateTime.Now.AddMinutes(expirationInMinutes);
                    var newUser = new UserPrincipal(jitPrincipalContext)
                    {
                        SamAccountName = userName,
                        UserPrincipalName = userName + "@" + currentDomain.Name,
                        PasswordNeverExpires = true,
                        Enabled = true,
                        UserCannotChangePassword = true,
                        Description = "Telmevo Cybersecurity JIT account",
                        DisplayName = displayName,
                        AccountExpirationDate = expirationTime
                    };

                    newUser.SetPassword(password);

                    try
                    {
                        newUser.Save();
                    }
                    catch (Exception ex)
                    {
                        string error = ErrorMessages.JitGenericCreationError;
                        if (ex.Message.Contains("The object already exists"))
                            error = ErrorMessages.JitAlreadyExistsError;

                        throw new JitException(error, ex.InnerException);
                    }
                    try
                    {
                        AddUserToPrivilegedGroup(newUser.SamAccountName, privilegedGroups);
                    }
                    catch (Exception ex)
                    {
                        newUser.Delete();
                        throw ex;
                    }
                    return adUtils.ParseUserPrincipalToIQPUser(newUser, currentDomain, true);
                }

            }
        }

        /// <summary>
        /// SID-based twin of CreateUserWithMultiGroup, exposed as a public member rather than an
        /// explicit interface implementation. The same delete-on-group-failure rule applies, and
        /// group entries are resolved as in AddUserToPrivilegedGroups, with domain-relative entries
        /// rebuilt from the current domain's SID.
        /// </summary>
        public IQPUser CreateUserWithMultiGroupSIDs(string userName, string displayName, string password, List<string> privilegedGroupSIDs, int expirationInMinutes)
        {
            var currentDomain = _domainService.GetCurrentDomainPolicy();
            var adUtils = new ADUtils();

            using (var principalContext = new PrincipalContext(ContextType.Domain))
            {
                if (UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName) != null)
                    throw new JitException(ErrorMessages.JitAlreadyExistsError);

                string orgUnit = GetJitOrganizationalUnit(currentDomain);

                if (!OrganizationalUnitExists(orgUnit, true))
                    CreateJitOU(currentDomain);


                using (var jitPrincipalContext = new PrincipalContext(ContextType.Domain, null, orgUnit))
                {
                    var expirationTime = DateTime.Now.AddMinutes(expirationInMinutes);
                    var newUser = new UserPrincipal(jitPrincipalContext)
                    {
                        SamAccountName = userName,
                        UserPrincipalName = userName + "@" + currentDomain.Name,
                        PasswordNeverExpires = true,
                        Enabled = true,
                        UserCannotChangePassword = true,
                        Description = "Telmevo Cybersecurity JIT account",
                        DisplayName = displayName,
                        AccountExpirationDate = expirationTime
                    };

                    newUser.SetPassword(password);

                    try
                    {
                        newUser.Save();
                    }
                    catch (Exception ex)
                    {
                        string error = ErrorMessages.JitGenericCreationError;
                        if (ex.Message.Contains("The object already exists"))
                            error = ErrorMessages.JitAlreadyExistsError;

                        throw new JitException(error, ex.InnerException);
                    }
                    try
                    {
                        AddUserToPrivilegedGroupsUsingSIDs(newUser.SamAccountName, privilegedGroupSIDs);
                    }
                    catch (Exception ex)
                    {
                        newUser.Delete();
                        throw ex;
                    }
                    return adUtils.ParseUserPrincipalToIQPUser(newUser, currentDomain, true);
                }

            }
        }
    }
}
