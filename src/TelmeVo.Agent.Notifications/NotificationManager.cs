using Core.ADService;
using Core.CommandsAPI.Enums;
using Core.Configuration;
using Core.DomainService.Interfaces;
using Core.EventLogger;
using Core.EventLogger.Enums;
using Core.LocalAccountService;
using Core.MessagingQueue;
using Core.SocketClient.Attributes;
using Core.User.Common;
using Microsoft.EntityFrameworkCore;
using TelmeVo.Agent.LocalDataBase;
using TelmeVo.Agent.LocalDataBase.Models;
using TelmeVo.Agent.Notifications.Enums;
using TelmeVo.Agent.Notifications.Extensions;
using TelmeVo.Agent.Notifications.Helpers;
using TelmeVo.Agent.Notifications.Interfaces;
using TelmeVo.Agent.Notifications.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace TelmeVo.Agent.Notifications
{
    /// <summary>
    /// Keeps the stored users, security groups and domain policy in step with the directory (AD
    /// Server role) or with this machine's local accounts (other roles), and sends every change to
    /// the server through the message queue.
    /// </summary>
    public class NotificationManager : INotificationManager
    {
        /// <summary>
        /// How long a failed directory change listener waits before it listens again.
        /// </summary>
        private const int ListenerRestartDelayMilliseconds = 60 * 1000;
        private const string InitialGroupNotificationSent = "InitialGroupNotificationSent";
        /// <summary>
        /// Security-log logon event, and the interactive, remote interactive and cached logon types.
        /// </summary>
        private const int LogonEventId = 4624;
        private static readonly string[] InteractiveLogonTypes = { "2", "10", "11" };

        private IEventLogger _eventLogger;
        private IConfiguration _configuration;
        private IADService _adService;
        private ILocalAccountService _localAccountService;
        private IDomainService _domainService;
        private ILocalDataBase _localDataBase;
        private IMessageQueue _messageQueue;
        private bool _isDomainController;
        private IADAccountChanges _adAccountChanges;
        private ILocalAccountChanges _localAccountChanges;
        private ICheckUserValuesHelper _checkUserValues;
        private TimerNotificationManager _unlockTimers;
        private EventLogWatcher _logonWatcher;
        private bool _unlockTimersRestarted;
        private readonly Core.RegistryHelper.RegistryHelper _registryHelper = new Core.RegistryHelper.RegistryHelper();
        /// <summary>
        /// One database job at a time: the syncs, the change callbacks and the unlock timers share
        /// one database context.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private bool disposedValue;

        public bool Init(NotificationParams notificationParams)
        {
            _eventLogger = notificationParams.EventLogger;
            _configuration = notificationParams.Configuration;
            _adService = notificationParams.ADService;
            _localAccountService = notificationParams.LocalAccountService;
            _domainService = notificationParams.DomainService;
            _localDataBase = notificationParams.LocalDataBase;
            _messageQueue = notificationParams.MessageQueue;
            if (_eventLogger == null || _configuration == null || _adService == null || _localAccountService == null
                || _domainService == null || _localDataBase == null || _messageQueue == null)
            {
                return false;
            }

            // A domain controller has no local accounts of its own, so it watches the directory;
            // every other role watches this machine's accounts.
            _isDomainController = _configuration.IsDomainController;
            if (_isDomainController)
            {
                _adAccountChanges = new ADAccountChanges();
                _checkUserValues = new CheckADUserValuesHelper();
            }
            else
            {
                _localAccountChanges = new LocalAccountChanges(_eventLogger, _localDataBase);
                _checkUserValues = new CheckLocalUserValuesHelper();
            }
            _unlockTimers = new TimerNotificationManager(id => _ = NaturalUnlockAsync(id));
            return true;
        }

        public bool StartChangeNotifier()
        {
            try
            {
                if (_isDomainController)
                {
                    _adAccountChanges.Init(_domainService, _adService, UpdatedDomainPolicyAsync);
                    _adAccountChanges.BeginListening(OnChange, OnListenerError);
                }
                else
                {
                    _localAccountChanges.BeginListening(OnChange, OnListenerError);
                }
                return true;
            }
            catch (Exception ex)
            {
                _eventLogger.Log("Unable to start the account change listener: " + ex.Message, EventLogEntryType.Error, 12000);
                return false;
            }
        }

        public async Task SyncUsersFromAD()
        {
            await RunGated(() => SyncUsers(_adService.GetAllUsers().ToList()), "users from AD", LoggerCodes.SAVE_USERS_ERROR);
        }

        public async Task SyncLocalUsers()
        {
            await RunGated(() => SyncUsers(_localAccountService.GetAllUsers(withStatus: true).ToList()), "local users", LoggerCodes.SAVE_USERS_ERROR);
        }

        /// <summary>
        /// Stores each monitored group's direct members. While the registry flag reads "0" (a new
        /// database) every group is sent once; after that only the groups whose members changed.
        /// </summary>
        public async Task SyncGroupsFromAD()
        {
            await RunGated(async () =>
            {
                bool sendAll = _registryHelper.GetRegValue(InitialGroupNotificationSent).Equals("0");
                var stored = (await _localDataBase.GetAll<DbSet<SecurityGroupMember>, SecurityGroupMember>(_localDataBase.SecurityGroups)).ToLookup(m => m.GroupName);
                var groups = _adService.GetSecurityGroups(false).ToList();
                var changedGroups = new List<object>();

                foreach (var group in groups)
                {
                    var members = GetGroupMembers(group.Name, group.Path);
                    var storedMembers = stored[group.Path].ToList();
                    bool changed = members.Count != storedMembers.Count
                        || members.Any(m => !storedMembers.Any(s => s.GroupMemberId == m.GroupMemberId));
                    if (changed)
                    {
                        _localDataBase.RemoveCollection(_localDataBase.SecurityGroups, storedMembers);
                        await _localDataBase.AddCollection(_localDataBase.SecurityGroups, members);
                    }
                    if (changed || sendAll)
                    {
                        changedGroups.Add(GetGroupChange(group.Name, group.Path, members));
                    }
                }

                // Groups that are gone, or no longer monitored, are sent once with no members.
                foreach (var gone in stored.Where(g => !groups.Any(sg => sg.Path == g.Key)))
                {
                    _localDataBase.RemoveCollection(_localDataBase.SecurityGroups, gone);
                    changedGroups.Add(GetGroupChange(null, gone.Key, new List<SecurityGroupMember>()));
                }
                await _localDataBase.SaveAllChangesAsync();

                if (changedGroups.Count > 0)
                {
                    _eventLogger.Log($"Security groups changed: {changedGroups.Count}", EventLogEntryType.Information, (int)LoggerCodes.PRIVILEGED_GROUP_CHANGED);
                    await Send(Commands.PrivilegedGroupChanged, changedGroups);
                }
                if (sendAll)
                {
                    _registryHelper.SetRegValue(InitialGroupNotificationSent, "1");
                }
            }, "groups from AD", LoggerCodes.SAVE_USERS_ERROR);
        }

        /// <summary>
        /// Listens to the security log for interactive logons of user accounts.
        /// </summary>
        public void BeginListenForWindowsLogins()
        {
            try
            {
                _logonWatcher = new EventLogWatcher(new EventLogQuery("Security", PathType.LogName, $"*[System[(EventID={LogonEventId})]]"));
                _logonWatcher.EventRecordWritten += OnLogon;
                _logonWatcher.Enabled = true;
            }
            catch (Exception ex)
            {
                _eventLogger.Log("Unable to start the Windows logon listener: " + ex.Message, EventLogEntryType.Error, 12000);
            }
        }

        /// <summary>
        /// Stores the first policy seen for the domain; after that each change is stored and sent.
        /// </summary>
        public async Task UpdatedDomainPolicyAsync()
        {
            await RunGated(async () =>
            {
                DomainPolicy current = _domainService.GetCurrentDomainPolicy().GetDomainPolicy();
                DomainPolicy stored = await _localDataBase.Find<DbSet<DomainPolicy>, DomainPolicy>(_localDataBase.DomainPolicy, p => p.DistinguishedName == current.DistinguishedName);
                if (stored != null && !stored.HasChanged(current))
                {
                    return;
                }
                if (stored != null)
                {
                    _localDataBase.Remove(_localDataBase.DomainPolicy, stored);
                    await _localDataBase.SaveAllChangesAsync();
                }
                await _localDataBase.Add(_localDataBase.DomainPolicy, current);
                await _localDataBase.SaveAllChangesAsync();

                if (stored != null)
                {
                    _eventLogger.Log($"Password policies of {current.Name} updated", EventLogEntryType.Information, (int)LoggerCodes.POLICIES_UPDATED_NOTIFICATION);
                    await Send(Commands.PasswordPoliciesUpdated, new { domainName = current.Name, pwdPolicy = current });
                }
            }, "the domain policy", LoggerCodes.PASSWORD_POLICIES_FAILED);
        }

        /// <summary>
        /// Sends a password change reported by the domain controller's password filter. The
        /// message carries the password, so it is never written to the message store.
        /// </summary>
        public async Task SendPasswordFilterNotification(string username, string password)
        {
            _eventLogger.Log($"Password change detected for {username}", EventLogEntryType.Information, (int)LoggerCodes.PASSWORD_CHANGE_DETECTED);
            await Send(Commands.PasswordChangedOffline, new { SamAccountName = username, Password = password, ServerName = _configuration.ServerName }, true);
        }

        public async Task UpdateServiceAccountEventNotification(object updatedServiceResult)
        {
            await Send(Commands.UpdateServiceAccountEvent, new { Data = updatedServiceResult, ServerName = _configuration.ServerName });
        }

        public async Task ServiceAccountRestartEventNotification(object serviceRestartedResults, bool isLocalAccounts)
        {
            await Send(Commands.ServiceAccountRestartEvent, new { Data = serviceRestartedResults, ServerName = _configuration.ServerName, IsLocalAccounts = isLocalAccounts });
        }

        private void OnChange(ChangedObjectValues change)
        {
            if (change.ObjectType == ChangeObjectTypes.User)
            {
                _ = RunGated(() => UserChanged((ChangedUserValues)change.ChangedValues), "a changed user", LoggerCodes.SAVE_USERS_ERROR);
            }
            else if (change.ObjectType == ChangeObjectTypes.SecurityGroup)
            {
                _ = SyncGroupsFromAD();
            }
        }

        /// <summary>
        /// The directory listener stops on an error, so it is started again after a delay; the
        /// local listener keeps running and the error is only logged.
        /// </summary>
        private void OnListenerError(Exception ex)
        {
            _eventLogger.Log("Account change listener error: " + ex.Message, EventLogEntryType.Error, 12000);
            if (_isDomainController)
            {
                Task.Delay(ListenerRestartDelayMilliseconds).ContinueWith(t =>
                {
                    if (!disposedValue)
                    {
                        _adAccountChanges.StopListening();
                        _adAccountChanges.BeginListening(OnChange, OnListenerError);
                    }
                });
            }
        }

        private async Task UserChanged(ChangedUserValues user)
        {
            // A local account that could not be read any more has no id.
            if (user.Id == null)
            {
                return;
            }
            var update = await StoreUser(user, await _localDataBase.Find<DbSet<UserInfo>, UserInfo>(_localDataBase.UserInfo, u => u.Id == user.Id));
            await _localDataBase.SaveAllChangesAsync();
            if (update != null)
            {
                await Send(Commands.UpdatedUser, update);
            }
        }

        /// <summary>
        /// Compares the live users with the stored ones; stored users no longer found are marked
        /// deleted. The first sync into an empty table only stores.
        /// </summary>
        private async Task SyncUsers(List<IQPUser> users)
        {
            var stored = (await _localDataBase.GetAll<DbSet<UserInfo>, UserInfo>(_localDataBase.UserInfo)).ToList();
            var storedById = stored.ToLookup(u => u.Id);
            var liveIds = new HashSet<string>(users.Select(u => u.Id));
            var updates = new List<object>();

            foreach (var user in users)
            {
                var storedUser = storedById[user.Id].FirstOrDefault();
                // Timers do not outlive a restart: the first sync starts them again for the
                // accounts still locked.
                if (!_unlockTimersRestarted && storedUser != null && storedUser.IsLocked && user.IsLocked)
                {
                    StartUnlockTimer(user, storedUser.Id);
                }
                var update = await StoreUser(user, storedUser);
                if (update != null && stored.Count > 0)
                {
                    updates.Add(update);
                }
            }
            _unlockTimersRestarted = true;
            foreach (var gone in stored.Where(u => !u.IsDeleted && !liveIds.Contains(u.Id)))
            {
                gone.IsDeleted = true;
                _unlockTimers.RemoveTimer(gone.Id);
                _eventLogger.Log($"Account {gone.SamAccountName} deleted", EventLogEntryType.Information, (int)LoggerCodes.ACCOUNT_DELETED_NOTIFICATION);
                updates.Add(GetUpdatedUser(gone, true, false, false));
            }
            await _localDataBase.SaveAllChangesAsync();

            if (updates.Count > 0)
            {
                await Send(Commands.UpdatedUserMultiple, updates);
            }
        }

        /// <summary>
        /// Adds a new user or copies the changed values into its stored row (not saved here), arms
        /// or drops its unlock timer, and returns the update to send, or null when nothing changed.
        /// </summary>
        private async Task<object> StoreUser(IQPUser user, UserInfo stored)
        {
            bool wasLocked = false;
            bool passwordHasChanged = false;
            bool phoneHasChanged = false;
            if (stored == null)
            {
                stored = user.GetUserInfo();
                await _localDataBase.Add(_localDataBase.UserInfo, stored);
            }
            else
            {
                wasLocked = stored.IsLocked;
                DateTime? lastPasswordSet = stored.LastPasswordSet;
                // A local account's date is now minus its password age in whole seconds, so two
                // reads of one unchanged password may differ by a second.
                if (lastPasswordSet != null && user.LastPasswordSet != null && Math.Abs((user.LastPasswordSet.Value - lastPasswordSet.Value).TotalSeconds) < 2)
                {
                    user.LastPasswordSet = lastPasswordSet;
                }
                bool changed = _checkUserValues.HasChanged(user, stored);
                passwordHasChanged = lastPasswordSet != stored.LastPasswordSet;
                // Mobile is not stored, so a phone change is only seen while this run remembers it.
                phoneHasChanged = stored.Mobile != null && stored.Mobile != user.Mobile;
                if (stored.IsDeleted != user.IsDeleted)
                {
                    stored.IsDeleted = user.IsDeleted;
                    changed = true;
                }
                if (!changed && !phoneHasChanged)
                {
                    stored.Mobile = user.Mobile;
                    return null;
                }
            }
            stored.Mobile = user.Mobile;

            if (user.IsDeleted)
            {
                _unlockTimers.RemoveTimer(stored.Id);
                _eventLogger.Log($"Account {user.SamAccountName} deleted", EventLogEntryType.Information, (int)LoggerCodes.ACCOUNT_DELETED_NOTIFICATION);
            }
            else if (user.IsLocked && !wasLocked)
            {
                _eventLogger.Log($"Account {user.SamAccountName} locked", EventLogEntryType.Information, (int)LoggerCodes.ACCOUNT_LOCKED_NOTIFICATION);
                StartUnlockTimer(user, stored.Id);
            }
            else if (!user.IsLocked && wasLocked)
            {
                _unlockTimers.RemoveTimer(stored.Id);
            }
            return GetUpdatedUser(user, stored.IsDeleted, passwordHasChanged, phoneHasChanged);
        }

        /// <summary>
        /// Counts the lockout duration from the lockout time when the change carries it, else from
        /// now. A duration of zero (until an administrator unlocks) arms no timer.
        /// </summary>
        private void StartUnlockTimer(IQPUser user, string id)
        {
            TimeSpan remaining;
            try
            {
                remaining = _isDomainController
                    ? _domainService.GetCurrentDomainPolicy().LockoutDuration
                    : _localAccountService.GetLocalPasswordPolicies().LockoutDuration;
            }
            catch (Exception ex)
            {
                // Without the policy the lock is still stored and sent; only its end goes unseen.
                _eventLogger.Log($"Unable to read the lockout duration for {user.SamAccountName}: {ex.Message}", EventLogEntryType.Warning, (int)LoggerCodes.ACCOUNT_LOCKED_NOTIFICATION);
                return;
            }
            if (remaining <= TimeSpan.Zero || remaining == TimeSpan.MaxValue)
            {
                return;
            }
            DateTime? lockoutTime = (user as ChangedUserValues)?.LockoutTime;
            if (lockoutTime != null)
            {
                remaining -= DateTime.UtcNow - lockoutTime.Value;
            }
            if (remaining.TotalMilliseconds <= int.MaxValue)
            {
                _unlockTimers.AddOrUpdateTimer(id, Math.Max(1, remaining.TotalMilliseconds));
            }
        }

        private async Task NaturalUnlockAsync(string id)
        {
            if (disposedValue)
            {
                return;
            }
            await RunGated(async () =>
            {
                UserInfo stored = await _localDataBase.Find<DbSet<UserInfo>, UserInfo>(_localDataBase.UserInfo, u => u.Id == id);
                if (stored == null || !stored.IsLocked)
                {
                    return;
                }
                stored.IsLocked = false;
                await _localDataBase.SaveAllChangesAsync();
                _eventLogger.Log($"Account {stored.SamAccountName} unlocked at the end of its lockout", EventLogEntryType.Information, (int)LoggerCodes.ACCOUNT_UNLOCKED_NOTIFICATION);
                await Send(Commands.NaturalUnlock, GetUpdatedUser(stored, stored.IsDeleted, false, false));
            }, "an unlocked user", LoggerCodes.SAVE_USERS_ERROR);
        }

        private void OnLogon(object sender, EventRecordWrittenEventArgs arg)
        {
            try
            {
                if (arg.EventRecord == null)
                {
                    return;
                }
                var record = (EventLogRecord)arg.EventRecord;
                IList<object> values;
                using (var selector = new EventLogPropertySelector(new[]
                {
                    "Event/EventData/Data[@Name='TargetUserSid']",
                    "Event/EventData/Data[@Name='TargetUserName']",
                    "Event/EventData/Data[@Name='TargetDomainName']",
                    "Event/EventData/Data[@Name='LogonType']"
                }))
                {
                    values = record.GetPropertyValues(selector);
                }
                string sid = values[0]?.ToString();
                // Only accounts of a domain or of this machine (S-1-5-21-…); system and virtual
                // accounts, such as the window manager's, are skipped.
                if (sid == null || !sid.StartsWith("S-1-5-21-") || !InteractiveLogonTypes.Contains(values[3]?.ToString()))
                {
                    return;
                }
                _eventLogger.Log($"Windows logon of {values[2]}\\{values[1]}", EventLogEntryType.Information, (int)LoggerCodes.WINDOWS_LOGIN_NOTIFICATION);
                _ = Send(Commands.LogonRegistered, new
                {
                    UserId = sid,
                    SamAccountName = values[1]?.ToString(),
                    Domain = values[2]?.ToString(),
                    LogonType = values[3]?.ToString(),
                    LogonTime = DateTime.UtcNow,
                    ServerName = _configuration.ServerName
                });
            }
            catch (Exception ex)
            {
                _eventLogger.Log("Error reading a Windows logon: " + ex.Message, EventLogEntryType.Error, (int)LoggerCodes.WINDOWS_LOGIN_NOTIFICATION);
            }
        }

        private object GetUpdatedUser(IQPUser user, bool deleted, bool passwordHasChanged, bool phoneHasChanged)
        {
            if (!_isDomainController)
            {
                return new UpdatedLocalUser
                {
                    UserId = user.Id,
                    SamAccountName = user.SamAccountName,
                    AccountExpires = user.AccountExpires,
                    IsExpired = user.IsExpired,
                    IsLocked = user.IsLocked,
                    Enabled = user.Enabled,
                    Deleted = deleted,
                    Email = user.Email,
                    phoneHasChanged = phoneHasChanged,
                    passwordHasChanged = passwordHasChanged,
                    LastPasswordSet = user.LastPasswordSet
                };
            }
            Guid.TryParse(user.Id, out Guid userId);
            return new UpdatedADUser
            {
                UserId = userId,
                SamAccountName = user.SamAccountName,
                GivenName = user.GivenName,
                Surname = user.Surname,
                AccountExpires = user.AccountExpires,
                IsExpired = user.IsExpired,
                IsLocked = user.IsLocked,
                Enabled = user.Enabled,
                Deleted = deleted,
                OrganizationalUnit = user.OrganizationalUnit,
                Email = user.Email,
                Mobile = user.Mobile,
                phoneHasChanged = phoneHasChanged,
                passwordHasChanged = passwordHasChanged,
                LastPasswordSet = user.LastPasswordSet
            };
        }

        private List<SecurityGroupMember> GetGroupMembers(string groupName, string groupPath)
        {
            var members = new List<SecurityGroupMember>();
            using (var principals = _adService.GetGroupMembers(groupName))
            {
                if (principals == null)
                {
                    return members;
                }
                foreach (var principal in principals)
                {
                    members.Add(new SecurityGroupMember
                    {
                        GroupName = groupPath,
                        GroupMemberId = principal.Sid.Value,
                        SamAccountName = principal.SamAccountName ?? string.Empty
                    });
                }
            }
            return members;
        }

        private static object GetGroupChange(string groupName, string groupPath, IEnumerable<SecurityGroupMember> members)
        {
            return new
            {
                GroupName = groupName,
                Path = groupPath,
                Members = members.Select(m => new { Id = m.GroupMemberId, m.SamAccountName }).ToList()
            };
        }

        /// <summary>
        /// Queues one message; its messageId is the queue's refId, so the server's ack removes it.
        /// </summary>
        private async Task<bool> Send(Commands command, object data, bool isInMemory = false)
        {
            Guid messageId = Guid.NewGuid();
            return await _messageQueue.EnqueueMessage(new
            {
                command = typeof(Commands).GetCustomAttribute<EnumNameProviderAttribute>().GetName(command),
                messageId,
                agentId = _configuration.AgentId,
                data
            }, messageId, isInMemory: isInMemory);
        }

        private async Task RunGated(Func<Task> job, string what, LoggerCodes errorCode)
        {
            await _gate.WaitAsync();
            try
            {
                await job();
            }
            catch (Exception ex)
            {
                _eventLogger.Log($"Error syncing {what}: {ex.Message}", EventLogEntryType.Error, (int)errorCode);
            }
            finally
            {
                _gate.Release();
            }
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
                if (disposing)
                {
                    _adAccountChanges?.Dispose();
                    _localAccountChanges?.Dispose();
                    if (_logonWatcher != null)
                    {
                        _logonWatcher.EventRecordWritten -= OnLogon;
                        _logonWatcher.Enabled = false;
                        _logonWatcher.Dispose();
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
