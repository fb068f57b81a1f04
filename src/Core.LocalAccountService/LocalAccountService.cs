/*
 * Manages local machine accounts through System.DirectoryServices.AccountManagement and WinNT
 * DirectoryEntry objects. It lists and looks up users through an IAllUsers worker, and it unlocks
 * accounts, enables or disables them, resets passwords for an admin and reports passwords that
 * expire soon. The JIT members create or re-enable accounts that expire a set number of minutes
 * from now, add them to privileged local groups by name or SID, and on disable remove them from
 * local groups and lock their session. Init must run before the listing, lookup, creation and
 * policy members, because it builds the worker and policy they read and sets the logger the JIT
 * paths warn through. Group membership changes call Invoke("Add"/"Remove") on the group's
 * DirectoryEntry with the user's ADsPath, and the multi-group calls collect per-group failures
 * before deciding whether to throw.
 */
using Core.BaseException.Exceptions;
using Core.User.Common;
using System;
using System.Linq;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using Core.User.Common.Models;
using Core.Configuration;
using System.Diagnostics;
using Core.Constants;
using Core.EventLogger;
using Core.EventLogger.Enums;
using Core.User.Common.Exceptions;
using Core.User.Common.Utils;
using System.Reflection;

namespace Core.LocalAccountService
{
    /// <summary>
    /// Local users service
    /// </summary>
    public class LocalAccountService : ILocalAccountService, IUserService
    {
        /// <summary>
        /// Written as the Description of the account made by each of the three create methods.
        /// </summary>
        private const string jitAccountDescription = "Telmevo Cybersecurity JIT account";
        /// <summary>
        /// Worker behind listing, lookup and session queries. It is null until Init or
        /// SetGetAllUsers runs, so those members depend on one of them being called first.
        /// </summary>
        IAllUsers _getAllUsers;
        /// <summary>
        /// Built by Init and handed out by GetLocalPasswordPolicies.
        /// </summary>
        LocalPolicy _localPasswordPolicy;
        /// <summary>
        /// Assigned only when Init gets a non-null logger, so Init(null) keeps whatever logger was
        /// set earlier. The default AllUsers worker receives it, and the JIT paths log their
        /// membership warnings through it.
        /// </summary>
        IEventLogger _eventLogger;


        public void Init(IEventLogger eventLogger)
        {
            if (eventLogger != null)
                _eventLogger = eventLogger;

            // This runs after the logger is assigned because the default AllUsers is constructed
            // with _eventLogger. Reversing the two steps would build the worker with the old or
            // null logger.
            SetGetAllUsers();
            _localPasswordPolicy = new LocalPolicy();
        }

        /// <summary>
        /// Swaps the worker. Null builds a default AllUsers with the current logger, and any other
        /// instance is used as given. Neither branch can leave the field null, so the result is
        /// true in both.
        /// </summary>
        public bool SetGetAllUsers(IAllUsers getAllUsers = null)
        {
            if (getAllUsers == null)
                _getAllUsers = new AllUsers(_eventLogger);
            else
                _getAllUsers = getAllUsers;

            return _getAllUsers != null;
        }

        /// <summary>
        /// Every filter and paging argument passes straight to the worker. How they combine is
        /// decided there.
        /// </summary>
        public IEnumerable<IQPUser> GetAllUsers(int currentPage = 0, IEnumerable<string> excludedIds = null, string filterText = "", IEnumerable<string> includedIds = null, bool withStatus = false)
        => _getAllUsers.GetAllUsers(currentPage, excludedIds, filterText, includedIds, withStatus);

        /// <summary>
        /// Also a plain pass-through to the worker.
        /// </summary>
        public IEnumerable<IQPUser> GetAllUsersFromSecurityGroups(IEnumerable<string> securityGroups = null, IEnumerable<string> excludedIds = null, bool withStatus = false)
        => _getAllUsers.GetAllUsersFromSecurityGroups(securityGroups, excludedIds, withStatus);

        /// <summary>
        /// Asks the worker for page 0 with only this SID included and status data on, then takes
        /// the first hit. Any exception becomes null, including First on an empty result, so a
        /// caller cannot tell an unknown SID from a failed query.
        /// </summary>
        public IQPUser GetUserById(string sid)
        {
            try
            {
                return _getAllUsers.GetAllUsers(0, null, null, new string[] { sid }.ToList(), true).First();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves the name through the WinNT provider to read its binary SID, converts it to the
        /// string form, and then queries the worker the same way GetUserById does. Nothing here
        /// catches, so an unknown name or an empty result reaches the caller as an exception rather
        /// than null.
        /// </summary>
        public IQPUser GetUser(string userName)
        {
            using (var user = GetUserEntry(userName))
            {
                // objectSID holds the SID as a byte array. Offset 0 parses it from the first byte.
                var sid = new SecurityIdentifier((byte[])user.Properties["objectSID"][0], 0);                
                var sids = new List<string> { sid.ToString() };

                return _getAllUsers.GetAllUsers(0, null, null, sids, true).First();
            }
        }

        /// <summary>
        /// Any exception from the worker becomes an empty string, so callers get "" both for that
        /// case and for whatever the worker itself returns as empty.
        /// </summary>
        public string GetUserSession()
        {            
            try
            {
                return _getAllUsers.GetUserSession();
            }
            catch (Exception)
            {
                return "";
            }            
        }

        /// <summary>
        /// An unknown SID throws UserNotFoundException instead of returning Success = false. Only
        /// PrincipalOperationException from the unlock is rewrapped as OperationException, and
        /// other exceptions pass through unchanged. The result fields are filled only after
        /// UnlockAccount returns.
        /// </summary>
        public UnlockAccount UnlockUserAccount(string sid)
        {
            UnlockAccount unlockAccount = new UnlockAccount();
            using (var userAccount = GetAccountPrincipal(sid))
            {
                if (userAccount == null)
                {
                    throw new UserNotFoundException(sid);
                }
                try
                {
                    userAccount.UnlockAccount();
                    unlockAccount.Success = true;
                    unlockAccount.SamAccountName = userAccount.SamAccountName;
                    unlockAccount.AccountId = userAccount.Sid.ToString();
                }
                catch (PrincipalOperationException ex)
                {
                    throw new OperationException(ex.Message);
                }
            }

            return unlockAccount;
        }

        /// <summary>
        /// Handles each SID on its own and returns one UserEnabled per input, in input order. An
        /// unknown SID and any failure during the change both give Success = false with an empty
        /// SamAccountName, so one bad entry does not stop the rest. For example, inputs A (found)
        /// and B (unknown) give [A: true with its name, B: false with ""].
        /// </summary>
        public IEnumerable<UserEnabled> SetUsersEnabled(IEnumerable<string> accounts, bool enabled)
        {
            try
            {
                var _userList = new List<UserEnabled>();
                foreach (string sid in accounts)
                {
                    try
                    {
                        using (var userAccount = GetAccountPrincipal(sid))
                        {
                            if (userAccount == null)
                            {
                                var userEnabled = new UserEnabled
                                {
                                    AccountId = sid,
                                    Success = false,
                                    SamAccountName = string.Empty
                                };
                                _userList.Add(userEnabled);
                            }
                            else {
                                // Setting Enabled only changes the in-memory principal. Save
                                // writes it to the local account store, so skipping it would
                                // report success without any change.
                                userAccount.Enabled = enabled;
                                userAccount.Save();
                                var userEnabled = new UserEnabled
                                {
                                    AccountId = sid,
                                    Success = true,
                                    SamAccountName = userAccount.SamAccountName
                                };

                                _userList.Add(userEnabled);
                            }
                        }
                    }
                    catch (Exception)
                    {                        
                        var userEnabled = new UserEnabled
                        {
                            AccountId = sid,
                            Success = false,
                            SamAccountName = string.Empty
                        };

                        _userList.Add(userEnabled);
                    }
                }

                // Every per-account error is already caught inside the loop, so the outer catch
                // can only be reached from enumerating the input itself.
                return _userList;
            }
            catch (PrincipalOperationException ex)
            {
                throw new OperationException(ex.Message);
            }
        }

        /// <summary>
        /// Toggles a JIT account and its membership in one privileged group found by name. The
        /// group is checked first, so a missing group throws before anything changes. The user is
        /// checked next, then Enabled and the expiration are saved, and only then is membership
        /// changed. A failure in the membership step therefore throws after the account state is
        /// already saved. Enabling with expirationInMinutes = 30 sets the expiration to local now
        /// plus 30 minutes.
        /// </summary>
        public UnlockAccount SetUsersEnabledJit(string sid, bool enabled, string privilegedGroup, int expirationInMinutes)
        {
            UnlockAccount unlockAccount = new UnlockAccount();

            using (var principalContext = new PrincipalContext(ContextType.Machine))
            {
                // A GroupPrincipal with only Name set acts as the query-by-example filter. FindOne
                // returns the first local group with that name, or null.
                var group = new GroupPrincipal(principalContext)
                {
                    Name = privilegedGroup
                };
                using (var searcher = new PrincipalSearcher(group))
                using (var groupPrincipal = (GroupPrincipal)searcher.FindOne())
                {
                    if (groupPrincipal == null)
                    {
                        throw new JitException(string.Format(ErrorMessages.JitGetSgFailed, privilegedGroup));
                    }

                    using (var userAccount = UserPrincipal.FindByIdentity(principalContext, IdentityType.Sid, sid))
                    {
                        if (userAccount == null)
                        {
                            throw new UserNotFoundException(sid);
                        }
                        try
                        {
                            userAccount.Enabled = enabled;
                            // Disabling also sets the expiration to the current moment, so the
                            // account ends up both disabled and expired.
                            DateTime accountExpiration = enabled ? DateTime.Now.AddMinutes(expirationInMinutes) : DateTime.Now;
                            userAccount.AccountExpirationDate = accountExpiration;
                            userAccount.Save();
                        }
                        catch (Exception ex)
                        {
                            // Any failure while saving state is reported with the enable or
                            // disable message that matches the requested direction. The base
                            // exception is kept as the inner one.
                            throw new JitException(enabled ? ErrorMessages.JitEnableFailed : ErrorMessages.JitDisabledFailed, ex.GetBaseException());
                        }
                        
                        try
                        {
                            // Membership is changed through the WinNT ADSI objects, where the
                            // group's Add and Remove take the member's ADsPath. The ?. on the
                            // group entry means a group object that is not a DirectoryEntry gets
                            // no call, and the method still reports success.
                            var userDirectoryEntry = userAccount.GetUnderlyingObject() as DirectoryEntry;
                            var groupDirectoryEntry = groupPrincipal.GetUnderlyingObject() as DirectoryEntry;
                            if (enabled)
                            {
                                groupDirectoryEntry?.Invoke("Add", new object[] { userDirectoryEntry.Path.ToString() });
                            }
                            else
                            {
                                groupDirectoryEntry?.Invoke("Remove", new object[] { userDirectoryEntry.Path.ToString() });
                                // The user's session is locked only after removal from the group
                                // succeeded. The not-a-member branch below also locks it.
                                new UserAccountHelper().LockComputer(userAccount.SamAccountName);
                            }
                        }
                        catch(TargetInvocationException exception)
                        {
                            // The ADSI error arrives wrapped in TargetInvocationException, and the
                            // inner HResult selects the case. The value tested when enabling is
                            // the one the code logs as already-a-member, and the one tested when
                            // disabling is logged as not-a-member. Both are treated as the wanted
                            // end state: they are logged as warnings and the method goes on to
                            // report success. Any other code throws JitSetSgFailed.
                            int errorCode = exception.InnerException.HResult;
                            if (enabled && errorCode == -2147023518)
                                _eventLogger.Log("JIT account enable: " + exception.InnerException.Message, EventLogEntryType.Warning, (int)LoggerCodes.JIT_ACCOUNT_IS_ALREADY_MEMBER_OF_THE_GROUP);
                            else if (!enabled && errorCode == -2147023519)
                            {
                                _eventLogger.Log("JIT account disable: " + exception.InnerException.Message, EventLogEntryType.Warning, (int)LoggerCodes.JIT_ACCOUNT_IS_NOT_MEMBER_OF_THE_GROUP);
                                new UserAccountHelper().LockComputer(userAccount.SamAccountName);
                            }
                            else
                                throw new JitException(ErrorMessages.JitSetSgFailed, exception.GetBaseException());
                        }
                        catch (Exception ex)
                        {
                            // Any other failure in the membership step is rethrown as
                            // JitSetSgFailed with its base exception.
                            throw new JitException(ErrorMessages.JitSetSgFailed, ex.GetBaseException());
                        }

                        // These fields are filled only after both the state save and the
                        // membership step have passed.
                        unlockAccount.Success = true;
                        unlockAccount.SamAccountName = userAccount.SamAccountName;
                        unlockAccount.AccountId = userAccount.Sid.ToString();
                    }
                }
            }

            return unlockAccount;
        }

        /// <summary>
        /// Works like the single-group method but for a list of group names. On enable,
        /// CompareAndDeleteGroups first drops the user from groups that are held but not requested,
        /// and narrows the list to groups still to add. On disable, removal is attempted from every
        /// local group, not just the listed ones. The session is locked on disable, and the call
        /// throws only when the number of recorded group errors equals the number of groups
        /// requested.
        /// </summary>
        public UnlockAccount SetUsersEnabledJitWithMultiGroup(string sid, bool enabled, List<string> privilegedGroups, int expirationInMinutes)
        {
            // Keeps the requested count before privilegedGroups is replaced by the narrowed list.
            // The all-failed check below compares against this copy.
            var groupNames = privilegedGroups.ToList();
            UnlockAccount unlockAccount = new UnlockAccount();
            // Maps a group name (or SID in the SID variant) to its failure. A group that was not
            // found is stored with an empty-message Exception.
            var errorlist = new Dictionary<string, Exception>();
            using (var principalContext = new PrincipalContext(ContextType.Machine))
            {
                using (var userAccount = UserPrincipal.FindByIdentity(principalContext, IdentityType.Sid, sid))
                {
                    if (userAccount == null)
                    {
                        throw new UserNotFoundException(sid);
                    }
                    try
                    {
                        userAccount.Enabled = enabled;
                        DateTime accountExpiration = enabled ? DateTime.Now.AddMinutes(expirationInMinutes) : DateTime.Now;
                        userAccount.AccountExpirationDate = accountExpiration;
                        userAccount.Save();

                        if (enabled) {
                            // The sync runs inside this try, so a failure while changing groups is
                            // reported as JitEnableFailed even though Enabled and the expiration
                            // were already saved.
                            privilegedGroups = CompareAndDeleteGroups(userAccount, privilegedGroups, principalContext);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new JitException(enabled ? ErrorMessages.JitEnableFailed : ErrorMessages.JitDisabledFailed, ex.GetBaseException());
                    }

                    try
                    {
                        var userDirectoryEntry = userAccount.GetUnderlyingObject() as DirectoryEntry;

                        if (enabled)
                        {
                            AddUserToPrivilegedGroups(privilegedGroups, principalContext, userDirectoryEntry, ref errorlist);
                        }
                        else
                        {
                            DeleteAllGroups(principalContext, userDirectoryEntry, ref errorlist);
                        }

                        // The lock runs whatever errors were collected, and before the all-failed
                        // check, so the session is locked even when the call then throws.
                        if (!enabled)
                        {
                            new UserAccountHelper().LockComputer(userAccount.SamAccountName);
                        }

                        // With 3 groups requested, 2 failures still give success and 3 failures
                        // throw. This throw is caught just below and wrapped again, and
                        // GetBaseException follows the inner chain down to the first recorded
                        // error. That error is therefore the inner exception the caller sees.
                        if (errorlist.Count != 0 && errorlist.Count == groupNames.Count)
                        {
                            throw new JitException(ErrorMessages.JitSetSgFailed, errorlist.First().Value);
                        }

                    }
                    catch (Exception ex)
                    {
                        throw new JitException(ErrorMessages.JitSetSgFailed, ex.GetBaseException());
                    }

                    unlockAccount.Success = true;
                    unlockAccount.SamAccountName = userAccount.SamAccountName;
                    unlockAccount.AccountId = userAccount.Sid.ToString();
                }
            }

            return unlockAccount;
        }


        /// <summary>
        /// Same flow as the name-based version, but groups are identified by SID strings. The sync
        /// compares SIDs and the adds look groups up by SID.
        /// </summary>
        public UnlockAccount SetUsersEnabledJitWithMultiGroupSIDs(string sid, bool enabled, List<string> privilegedGroupSIDs, int expirationInMinutes)
        {
            // Holds the requested count before privilegedGroupSIDs is narrowed by the sync, for
            // the all-failed check below.
            var groupSIDs = privilegedGroupSIDs.ToList();
            UnlockAccount unlockAccount = new UnlockAccount();
            var errorlist = new Dictionary<string, Exception>();
            using (var principalContext = new PrincipalContext(ContextType.Machine))
            {
                using (var userAccount = UserPrincipal.FindByIdentity(principalContext, IdentityType.Sid, sid))
                {
                    if (userAccount == null)
                    {
                        throw new UserNotFoundException(sid);
                    }
                    try
                    {
                        userAccount.Enabled = enabled;
                        DateTime accountExpiration = enabled ? DateTime.Now.AddMinutes(expirationInMinutes) : DateTime.Now;
                        userAccount.AccountExpirationDate = accountExpiration;
                        userAccount.Save();

                        if (enabled)
                        {
                            // Returns the SIDs still to add, or the input unchanged when the user
                            // holds no groups.
                            privilegedGroupSIDs = CompareAndDeleteGroupsUsingSIDs(userAccount, privilegedGroupSIDs, principalContext);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new JitException(enabled ? ErrorMessages.JitEnableFailed : ErrorMessages.JitDisabledFailed, ex.GetBaseException());
                    }

                    try
                    {
                        var userDirectoryEntry = userAccount.GetUnderlyingObject() as DirectoryEntry;

                        if (enabled)
                        {
                            AddUserToPrivilegedGroupsUsingSIDs(privilegedGroupSIDs, principalContext, userDirectoryEntry, ref errorlist);
                        }
                        else
                        {
                            DeleteAllGroups(principalContext, userDirectoryEntry, ref errorlist);
                        }

                        if (!enabled)
                        {
                            new UserAccountHelper().LockComputer(userAccount.SamAccountName);
                        }

                        // Throws only when the failure count equals the number of SIDs originally
                        // requested. The catch below wraps it so the first recorded error becomes
                        // the base exception.
                        if (errorlist.Count != 0 && errorlist.Count == groupSIDs.Count)
                        {
                            throw new JitException(ErrorMessages.JitSetSgFailed, errorlist.First().Value);
                        }

                    }
                    catch (Exception ex)
                    {
                        throw new JitException(ErrorMessages.JitSetSgFailed, ex.GetBaseException());
                    }

                    unlockAccount.Success = true;
                    unlockAccount.SamAccountName = userAccount.SamAccountName;
                    unlockAccount.AccountId = userAccount.Sid.ToString();
                }
            }

            return unlockAccount;
        }


        /// <summary>
        /// For each name, finds the local group by name and adds the user through ADSI. A group
        /// that is not found is recorded with an empty-message Exception. The already-member
        /// HResult is only logged as a warning, and any other ADSI failure is recorded under the
        /// group name. Only TargetInvocationException is caught here, so any other exception ends
        /// the loop and reaches the caller's catch.
        /// </summary>
        private void AddUserToPrivilegedGroups(List<string> privilegedGroups, PrincipalContext principalContext, DirectoryEntry userDirectoryEntry, ref Dictionary<string, Exception> errorlist)
        {
            foreach (var privilegedGroup in privilegedGroups)
            {
                var group = new GroupPrincipal(principalContext)
                {
                    Name = privilegedGroup
                };
                using (var searcher = new PrincipalSearcher(group))
                using (var groupPrincipal = (GroupPrincipal)searcher.FindOne())
                {
                    try
                    {
                        if (groupPrincipal == null)
                        {
                            // This placeholder counts toward the caller's all-failed check like
                            // any real error.
                            errorlist.Add(privilegedGroup, new Exception(""));
                        }
                        else {
                            var groupDirectoryEntry = groupPrincipal.GetUnderlyingObject() as DirectoryEntry;
                            groupDirectoryEntry?.Invoke("Add", new object[] { userDirectoryEntry.Path.ToString() });
                        }
                    }
                    catch (TargetInvocationException exception)
                    {
                        // Being already a member is treated as success for this group and is not
                        // counted as an error.
                        if (exception.InnerException.HResult == -2147023518)
                            _eventLogger.Log("JIT account enable: " + privilegedGroup + " " + exception.InnerException.Message, EventLogEntryType.Warning, (int)LoggerCodes.JIT_ACCOUNT_IS_ALREADY_MEMBER_OF_THE_GROUP);
                        else
                            errorlist.Add(privilegedGroup, exception.GetBaseException());
                    }
                }
            }
        }

        /// <summary>
        /// Finds each group by listing every local group and matching its SID string
        /// case-insensitively, so each requested SID costs a full enumeration. Results are recorded
        /// the same way as in the name-based method, keyed by the SID string.
        /// </summary>
        private void AddUserToPrivilegedGroupsUsingSIDs(List<string> privilegedGroupSIDs, PrincipalContext principalContext, DirectoryEntry userDirectoryEntry, ref Dictionary<string, Exception> errorlist)
        {
            foreach (var privilegedGroupSID in privilegedGroupSIDs)
            {
                var group = new GroupPrincipal(principalContext);
                using (var searcher = new PrincipalSearcher(group))
                {
                    // The listing is turned into an array before matching. FirstOrDefault gives
                    // null when no group has this SID, and the as cast keeps the GroupPrincipal
                    // type.
                    var groupPrincipal = searcher.FindAll().ToArray().FirstOrDefault(g => g.Sid.ToString().Equals(privilegedGroupSID, StringComparison.OrdinalIgnoreCase)) as GroupPrincipal;
                    try
                    {
                        if (groupPrincipal == null)
                        {
                            errorlist.Add(privilegedGroupSID.ToString(), new Exception(""));
                        }
                        else
                        {
                            var groupDirectoryEntry = groupPrincipal.GetUnderlyingObject() as DirectoryEntry;
                            groupDirectoryEntry?.Invoke("Add", new object[] { userDirectoryEntry.Path.ToString() });
                        }
                    }
                    catch (TargetInvocationException exception)
                    {
                        if (exception.InnerException.HResult == -2147023518)
                            _eventLogger.Log("JIT account enable: " + privilegedGroupSID + " " + exception.InnerException.Message, EventLogEntryType.Warning, (int)LoggerCodes.JIT_ACCOUNT_IS_ALREADY_MEMBER_OF_THE_GROUP);
                        else
                            errorlist.Add(privilegedGroupSID, exception.GetBaseException());
                    }
                }
            }
        }
        

        
        /// <summary>
        /// Tries Remove on every local group, whether or not the user belongs to it, so it takes no
        /// group list. Not-a-member errors are folded into at most one warning per call. Other
        /// errors are recorded under the group's name, which is what the callers count.
        /// </summary>
        private void DeleteAllGroups(PrincipalContext principalContext, DirectoryEntry userDirectoryEntry, ref Dictionary<string, Exception> errorlist)
        {
            var group = new GroupPrincipal(principalContext);
            using (var searcher = new PrincipalSearcher(group))
            using (var groups = searcher.FindAll())
            {
                var noMemberOfGroupExceptionThrown = false;
                foreach (var groupPrincipal in groups)
                {
                    try
                    {
                        // Each group's WinNT entry receives the user's ADsPath, the same form the
                        // add paths use.
                        var groupDirectoryEntry = groupPrincipal.GetUnderlyingObject() as DirectoryEntry;
                        groupDirectoryEntry?.Invoke("Remove", new object[] { userDirectoryEntry.Path.ToString() });
                    }
                    catch (TargetInvocationException exception)
                    {
                        int errorCode = exception.InnerException.HResult;
                        int unmembershipErrorCode = -2147023519;
                        // The "not a member" error is expected for most groups, because removal is
                        // attempted on every local group. It is logged once after the loop instead
                        // of per group. Other errors are recorded under the group's name.
                        if (errorCode == unmembershipErrorCode && !noMemberOfGroupExceptionThrown)
                            noMemberOfGroupExceptionThrown = true;
                        else if (errorCode != unmembershipErrorCode)
                            errorlist.Add(groupPrincipal.Name, exception.GetBaseException());
                    }
                }

                // At most one warning per call, however many groups reported not-a-member.
                if (noMemberOfGroupExceptionThrown)
                    _eventLogger.Log("JIT account disable: The specified account name is not a member of some local groups.", EventLogEntryType.Warning, (int)LoggerCodes.JIT_ACCOUNT_IS_NOT_MEMBER_OF_THE_GROUP);
            }
        }

        /// <summary>
        /// Moves the user's current membership toward the requested names. It removes the user from
        /// groups held but not requested, and returns the requested groups not yet held that
        /// FindByIdentity can resolve. When the user holds no groups, the input list is returned
        /// unchanged, with no existence check and duplicates kept. For example, if the user holds
        /// {Users, Administrators} and {Administrators, Remote Desktop Users} is requested, the
        /// user is removed from Users and [Remote Desktop Users] is returned if it resolves.
        /// </summary>
        private List<string> CompareAndDeleteGroups(UserPrincipal user, List<string> privilegedGroups, PrincipalContext principalContext)
        {
            // Passing the machine context limits the result to groups in that context.
            var localGroupsFiltered = user.GetGroups(principalContext);
            var finalPrivilegedGroups = new List<string>();
            var userGroupNames = localGroupsFiltered.Select(g => g.Name).ToList();
            if (userGroupNames.Count() == 0)
            {
                return privilegedGroups;
            }
            // Except uses the default string comparer, which is case-sensitive, and yields
            // distinct items. A requested "administrators" therefore does not match a held
            // "Administrators": the user is removed from the held group and the resolved name is
            // returned to add back.
            var groupsToAdd = privilegedGroups.Except(userGroupNames).ToList();
            var groupsToRemove = userGroupNames.Except(privilegedGroups).ToList();
            if (groupsToRemove.Count > 0)
            {
                foreach (GroupPrincipal group in localGroupsFiltered)
                {
                    if (groupsToRemove.Contains(group.Name))
                    {
                        // Removing from Members only changes the in-memory collection. The group's
                        // Save commits it.
                        group.Members.Remove(user);
                        group.Save();
                    }
                }
            }
            if (groupsToAdd.Count > 0)
            {
                foreach (var groupName in groupsToAdd)
                {
                    GroupPrincipal principalGroup = GroupPrincipal.FindByIdentity(principalContext, groupName);
                    // Names that do not resolve are dropped here, so the caller never tries to add
                    // them.
                    if (principalGroup != null)
                        finalPrivilegedGroups.Add(principalGroup.Name);
                }
            }
            return finalPrivilegedGroups;
        }

        /// <summary>
        /// The SID version of the sync. Held group SIDs are compared with the requested ones using
        /// case-sensitive Except, groups held but not requested are left, and the requested SIDs
        /// still missing are resolved. Like the name version, it returns the input unchanged when
        /// the user holds no groups.
        /// </summary>
        private List<string> CompareAndDeleteGroupsUsingSIDs(UserPrincipal user, List<string> privilegedGroupSIDs, PrincipalContext principalContext)
        {
            var localGroupsFiltered = user.GetGroups(principalContext);
            var finalPrivilegedGroups = new List<string>();
            var userGroupSIDs = localGroupsFiltered.Select(g => g.Sid.ToString()).ToList();
            if (userGroupSIDs.Count() == 0)
            {
                return privilegedGroupSIDs;
            }
            var groupsToAdd = privilegedGroupSIDs.Except(userGroupSIDs).ToList();
            var groupsToRemove = userGroupSIDs.Except(privilegedGroupSIDs).ToList();
            if (groupsToRemove.Count > 0)
            {
                foreach (GroupPrincipal group in localGroupsFiltered)
                {
                    // Matching is on the SID string form, the same form used to build
                    // groupsToRemove.
                    if (groupsToRemove.Contains(group.Sid.ToString()))
                    {
                        group.Members.Remove(user);
                        group.Save();
                    }
                }
            }
            if (groupsToAdd.Count > 0)
            {
                foreach (var groupSID in groupsToAdd)
                {
                    // The result holds SIDs, as the caller adds by SID. Groups the user already
                    // belongs to are dropped from it, since they need no add.
                    GroupPrincipal principalGroup = GroupPrincipal.FindByIdentity(principalContext, groupSID);
                    if (principalGroup != null)
                        finalPrivilegedGroups.Add(principalGroup.Sid.Value);
                }
            }
            return finalPrivilegedGroups;
        }

        /// <summary>
        /// Returns one response per entry, in order: 404 for an unknown SID, and 200 after
        /// SetPassword, an optional ExpirePasswordNow and Save. Any failure gives 500 with the
        /// exception message. Each entry's errors are caught in the loop, so one bad entry does not
        /// stop the rest.
        /// </summary>
        public IEnumerable<ResetPasswordResponse> ChangePasswordsByAdmin(IEnumerable<ResetPasswords> passwords)
        {
            var responses = new List<ResetPasswordResponse>();
            try
            {
                var username = string.Empty;
                foreach (var password in passwords)
                {
                    username = string.Empty;
                    try
                    {
                        using (var userAccount = GetAccountPrincipal(password.userId))
                        {
                            if (userAccount == null)
                            {
                                var response = new ResetPasswordResponse
                                {
                                    userId = password.userId,
                                    message = "User not found",
                                    statusCode = 404,
                                    username = username,
                                    success = false
                                };
                                responses.Add(response);
                            }
                            else
                            {
                                // username is reset for each entry, so a "not found" entry reports
                                // an empty name.
                                username = userAccount.SamAccountName;
                                // username is set before SetPassword, so a failure in SetPassword
                                // or Save produces a 500 response that still carries the account
                                // name.
                                userAccount.SetPassword(password.password);
                                // Marking the password expired forces a change at the next logon.
                                // Save below commits both changes.
                                if (password.mustChangePasswordAtNextLogon)
                                    userAccount.ExpirePasswordNow();

                                userAccount.Save();

                                var response = new ResetPasswordResponse
                                {
                                    userId = password.userId,
                                    message = "",
                                    statusCode = 200,
                                    username = username,
                                    success = true
                                };
                                responses.Add(response);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        var response = new ResetPasswordResponse
                        {
                            userId = password.userId,
                            message = ex.Message,
                            statusCode = 500,
                            username = username,
                            success = false
                        };
                        responses.Add(response);
                    }
                }
            }
            catch (PrincipalOperationException ex)
            {
                throw new OperationException(ex.Message);
            }
            return responses;
        }

        /// <summary>
        /// Lists all users with status data and keeps those whose password has an expiration date
        /// and who are not already forced to change it. The number of days left, rounded up, must
        /// fall from 1 to daysInterval. The Where/Select chain is deferred: Any() evaluates it
        /// once, and enumerating Users evaluates it again, recomputing the days against the current
        /// time.
        /// </summary>
        public UserPasswordExpirationResponse GetUsersByDaysToExpire(int daysInterval)
        {
            UserPasswordExpirationResponse response = new UserPasswordExpirationResponse();

            try
            {
                var users = GetAllUsers(withStatus: true)
                                    .Where(user => user.PasswordExpirationDate.HasValue)
                                    .Where(user =>
                                    {
                                        // Days are rounded up, so 0.2 days left counts as 1. Users
                                        // with no expiration date (password never expires) were
                                        // left out just above.
                                        double totalDays = Math.Ceiling((user.PasswordExpirationDate?.ToLocalTime() - DateTime.Now).Value.TotalDays);
                                        // With daysInterval = 7, 2.3 days left rounds to 3 and is
                                        // kept, and 0.4 days rounds to 1 and is kept. Expired by
                                        // 0.5 days rounds to 0, which passes here but fails the
                                        // RemainingDays >= 1 filter below. Expired by 1.2 days
                                        // rounds to -1 and fails here.
                                        return totalDays <= daysInterval && totalDays > -1 && !user.UserMustChangePassword;
                                    })
                                    .Select(user =>
                                    {
                                        // The same rounding as the filter, computed again because
                                        // Select cannot see the value the filter used. The value
                                        // is already whole, so the int cast below drops nothing.
                                        double totalDays = Math.Ceiling((user.PasswordExpirationDate?.ToLocalTime() - DateTime.Now).Value.TotalDays);
                                        // The result of this conversion is discarded.
                                        TimeSpan.FromSeconds(user.RemainingSecondsToExpire.Value);
                                        return new UserNotificationPasswordExpire(user.SID, user.PasswordExpirationDate, (int)totalDays) { };
                                    });

                if (users.Any())
                {
                    // This second pass removes the 0-day case that the first filter lets through.
                    var lstUsers = users.Where(e => e.RemainingDays >= 1 && e.RemainingDays <= daysInterval);
                    response = new UserPasswordExpirationResponse {
                        Users = lstUsers
                    };
                }
                else
                {
                    response = new UserPasswordExpirationResponse { 
                        Users = new List<UserNotificationPasswordExpire>()
                    };
                }

                return response;
            }
            catch (Exception ex)
            {
                // Any failure reaches the caller as a plain Exception that carries only the
                // original message text.
                throw new Exception($"Error onGlobalQuery: {ex.Message}");
            }
        }

        /// <summary>
        /// A WinNT path to the named local account, where ",user" restricts the binding to the user
        /// class. Constructing the entry does not bind; binding happens at the first property
        /// access.
        /// </summary>
        private DirectoryEntry GetUserEntry(string username) =>
            new DirectoryEntry($"WinNT://{Environment.MachineName}/{username},user");

        /// <summary>
        /// FindByIdentity returns null when no local account has the SID, and callers check for
        /// that.
        /// </summary>
        private UserPrincipal GetAccountPrincipal(string sid)
        {
            // The context is left open: the principal's Save, UnlockAccount and SetPassword
            // still need it.
            return UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine), IdentityType.Sid, sid);
        }

        /// <summary>
        /// Measures from 09:00 tomorrow, local time. It returns true when the expiry lies after
        /// 09:00 today and no later than 09:00 tomorrow. Expiry at 15:00 today leaves 18 hours,
        /// which is Days = 0 with a non-negative span, so true. Expiry at 10:00 tomorrow gives a
        /// negative span, so false. Expiry at 08:00 today gives 25 hours, Days = 1, so false. No
        /// date gives false.
        /// </summary>
        private bool PasswordExpiresWithin24Hours(DateTime? timeToExpire)
        {

            if (!timeToExpire.HasValue)
            {
                return false;
            }

            var currentDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 9, 0, 0);
            var timeRemaining = (currentDateTime.AddDays(1) - timeToExpire.Value);
            return timeRemaining.Days == 0 && timeRemaining.Ticks >= 0;
        }

        /// <summary>
        /// Returns the LocalPolicy that Init created, as a LocalPasswordPolicy.
        /// </summary>
        public ILocalPasswordPolicy GetLocalPasswordPolicies() => (LocalPasswordPolicy)_localPasswordPolicy;

        /// <summary>
        /// An explicit interface member, reachable only through IUserService. The group is checked
        /// first, and then the account is saved enabled with the given password, the JIT
        /// description, an expiration expirationInMinutes from now, and a password that never
        /// expires and cannot be changed by the user. If adding it to the group throws, the account
        /// is deleted again. The result comes from GetUserById, so a failed lookup yields null even
        /// though the account exists.
        /// </summary>
        IQPUser IUserService.CreateUser(string userName, string displayName, string password, string privilegedGroup, int expirationInMinutes)
        {
            using (var ctx = new PrincipalContext(ContextType.Machine))
            {
                var group = new GroupPrincipal(ctx)
                {
                    Name = privilegedGroup
                };
                using (var searcher = new PrincipalSearcher(group))
                using (var groupPrincipal = (GroupPrincipal)searcher.FindOne())
                {
                    if (groupPrincipal == null)
                    {
                        throw new JitException(string.Format(ErrorMessages.JitCreateSgFailed, privilegedGroup));
                    }
                    // The final true creates the account enabled.
                    using (var user = new UserPrincipal(ctx, userName, password, true))
                    {
                        user.DisplayName = displayName;
                        user.Description = jitAccountDescription;
                        user.AccountExpirationDate = DateTime.Now.AddMinutes(expirationInMinutes);
                        user.PasswordNeverExpires = true;
                        user.UserCannotChangePassword = true;
                        try
                        {
                            user.Save();
                        }
                        catch (PrincipalExistsException exception)
                        {
                            // A name that is already taken gets its own message. Every other save
                            // failure maps to the generic creation error.
                            throw new JitException(ErrorMessages.JitAlreadyExistsError, exception.GetBaseException());
                        }
                        catch (Exception exception)
                        {
                            throw new JitException(ErrorMessages.JitGenericCreationError, exception.GetBaseException());
                        }
                        try
                        {
                            var userDirectoryEntry = user.GetUnderlyingObject() as DirectoryEntry;
                            var groupDirectoryEntry = groupPrincipal.GetUnderlyingObject() as DirectoryEntry;
                            // The ?. means a group object that is not a DirectoryEntry gets no Add
                            // call and no rollback, so the account is kept without membership.
                            groupDirectoryEntry?.Invoke("Add", new object[] { userDirectoryEntry.Path.ToString() });
                        }
                        catch (Exception exception)
                        {
                            // The account is deleted before throwing, so a failed group add leaves
                            // no half-made account.
                            user.Delete();
                            throw new JitException(ErrorMessages.JitSecGroupConflictError, exception.GetBaseException());
                        }
                        return GetUserById(user.Sid.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// The account is saved first and then each named group is tried in turn. A group that is
        /// not found goes into notCreatedSGList, and because the Add attempt on it then throws
        /// inside the try and is caught, it also goes into notAddedSGList. The account is deleted
        /// only when every listed group is missing or every add failed, so partial success keeps
        /// it. With an empty list, both counts are 0 = 0, so the new account is deleted and
        /// JitCreateSgFailed is thrown with an empty name list.
        /// </summary>
        IQPUser IUserService.CreateUserWithMultiGroup(string userName, string displayName, string password, List<string> privilegedGroups, int expirationInMinutes)
        {
            using (var ctx = new PrincipalContext(ContextType.Machine))
            {
                using (var user = new UserPrincipal(ctx, userName, password, true))
                {
                    user.DisplayName = displayName;
                    user.Description = jitAccountDescription;
                    user.AccountExpirationDate = DateTime.Now.AddMinutes(expirationInMinutes);
                    user.PasswordNeverExpires = true;
                    user.UserCannotChangePassword = true;
                    try
                    {
                        user.Save();
                    }
                    catch (PrincipalExistsException exception)
                    {
                        throw new JitException(ErrorMessages.JitAlreadyExistsError, exception.GetBaseException());
                    }
                    catch (Exception exception)
                    {
                        throw new JitException(ErrorMessages.JitGenericCreationError, exception.GetBaseException());
                    }
                    List<string> notCreatedSGList = new List<string>();
                    List<string> notAddedSGList = new List<string>();
                    foreach (var privilegedGroup in privilegedGroups)
                    {
                        var group = new GroupPrincipal(ctx)
                        {
                            Name = privilegedGroup
                        };
                        using (var searcher = new PrincipalSearcher(group))
                        using (var groupPrincipal = (GroupPrincipal)searcher.FindOne())
                        {
                            if (groupPrincipal == null)
                            {
                                notCreatedSGList.Add(privilegedGroup);
                            }
                            try
                            {
                                var userDirectoryEntry = user.GetUnderlyingObject() as DirectoryEntry;
                                var groupDirectoryEntry = groupPrincipal.GetUnderlyingObject() as DirectoryEntry;
                                groupDirectoryEntry?.Invoke("Add", new object[] { userDirectoryEntry.Path.ToString() });
                            }
                            catch
                            {
                                notAddedSGList.Add(privilegedGroup);
                            }
                        }
                    }
                    // Checked before the add failures, so when every group is missing the "not
                    // created" message wins, even though the add list is full too.
                    if (notCreatedSGList.Count == privilegedGroups.Count)
                    {
                        user.Delete();
                        var message = string.Join(", ", notCreatedSGList);
                        throw new JitException(string.Format(ErrorMessages.JitCreateSgFailed, message));
                    }
                    // This is reached when some groups exist but every add still failed.
                    if (notAddedSGList.Count == privilegedGroups.Count)
                    {
                        user.Delete();
                        var message = string.Join(", ", notAddedSGList);
                        throw new JitException(string.Format(ErrorMessages.JitSecGroupNotExistsErrorNotCreated, message));
                    }
                    return GetUserById(user.Sid.ToString());
                }
            }
        }

        /// <summary>
        /// The SID counterpart of the multi-group create, and public rather than an explicit
        /// interface member. Each SID is matched by enumerating all local groups, and missing
        /// groups land in both lists for the same reason as in the name version. When either list
        /// covers every SID, the account is deleted. An empty list also leads to deletion and a
        /// throw.
        /// </summary>
        public IQPUser CreateUserWithMultiGroupSIDs(string userName, string displayName, string password, List<string> privilegedGroupSIDs, int expirationInMinutes)
        {
            using (var ctx = new PrincipalContext(ContextType.Machine))
            {
                using (var user = new UserPrincipal(ctx, userName, password, true))
                {
                    user.DisplayName = displayName;
                    user.Description = jitAccountDescription;
                    user.AccountExpirationDate = DateTime.Now.AddMinutes(expirationInMinutes);
                    user.PasswordNeverExpires = true;
                    user.UserCannotChangePassword = true;
                    try
                    {
                        user.Save();
                    }
                    catch (PrincipalExistsException exception)
                    {
                        throw new JitException(ErrorMessages.JitAlreadyExistsError, exception.GetBaseException());
                    }
                    catch (Exception exception)
                    {
                        throw new JitException(ErrorMessages.JitGenericCreationError, exception.GetBaseException());
                    }
                    List<string> notCreatedSGList = new List<string>();
                    List<string> notAddedSGList = new List<string>();
                    foreach (var privilegedGroupSID in privilegedGroupSIDs)
                    {
                        var group = new GroupPrincipal(ctx);
                        using (var searcher = new PrincipalSearcher(group))
                        {
                            // The SID match is case-insensitive over a full listing of local
                            // groups. Null means no group has this SID.
                            var groupPrincipal = searcher.FindAll().ToArray().FirstOrDefault(g => g.Sid.ToString().Equals(privilegedGroupSID, StringComparison.OrdinalIgnoreCase)) as GroupPrincipal;
                            if (groupPrincipal == null)
                            {
                                notCreatedSGList.Add(privilegedGroupSID);
                            }
                            try
                            {
                                var userDirectoryEntry = user.GetUnderlyingObject() as DirectoryEntry;
                                var groupDirectoryEntry = groupPrincipal.GetUnderlyingObject() as DirectoryEntry;
                                groupDirectoryEntry?.Invoke("Add", new object[] { userDirectoryEntry.Path.ToString() });
                            }
                            catch
                            {
                                notAddedSGList.Add(privilegedGroupSID);
                            }
                        }
                    }
                    if (notCreatedSGList.Count == privilegedGroupSIDs.Count || notAddedSGList.Count == privilegedGroupSIDs.Count)
                    {
                        user.Delete();
                        // The message lists the names, taken from LocalSecurityGroupsSidMapping,
                        // of all requested SIDs found in that mapping, not only the failed ones.
                        // SIDs missing from the mapping are left out of the text.
                        List<string> groupsNames = privilegedGroupSIDs
                            .Where(key => Core.Configuration.Constants.LocalSecurityGroupsSidMapping.ContainsKey(key))
                            .Select(key => Core.Configuration.Constants.LocalSecurityGroupsSidMapping[key]).ToList();
                        var message = string.Join(", ", groupsNames);
                        // The "not created" message is used when every group was missing.
                        // Otherwise every add failed and the "not exists" message is used.
                        throw new JitException(string.Format(notCreatedSGList.Count == privilegedGroupSIDs.Count ? ErrorMessages.JitCreateSgFailed : ErrorMessages.JitSecGroupNotExistsErrorNotCreated, message));
                    }
                    return GetUserById(user.Sid.ToString());
                }
            }
        }

        /// <summary>
        /// Finds the local user by listing all local users and matching the SID string
        /// case-insensitively. It then logs the user off, deletes the profile by SID and deletes
        /// the account, in that order, and returns the SamAccountName. An unknown id throws
        /// UserNotFoundException before anything is touched. Nothing here checks that the account
        /// carries the JIT description.
        /// </summary>
        public string DeleteJITUser(string id)
        {
            string userName = "";
            // A null name with ContextType.Machine targets the local computer.
            string machineName = null;
            var userFilter = new UserPrincipal(new PrincipalContext(ContextType.Machine, machineName));
            var ps = new PrincipalSearcher(userFilter);
            var userPrincipal = ps.FindAll().Cast<UserPrincipal>().FirstOrDefault(x => x.Sid.Value.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (userPrincipal != null)
            {
                userName = userPrincipal.SamAccountName;
                SecurityIdentifier sid = userPrincipal.Sid;
                var userAccountHelper = new UserAccountHelper();
                // Log-off comes before profile deletion, because a profile still loaded by a
                // session is in use.
                userAccountHelper.LogOffUser(userName);
                userAccountHelper.DeleteProfile(sid.ToString());
                // The account is deleted last, after its session and profile are handled.
                userPrincipal.Delete();
            }
            else
            {
                throw new UserNotFoundException(id);
            }
            
            return userName;
        }
    }
}
