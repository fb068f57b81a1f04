/*
 * Watches this machine's Security event log for local account events and reports each affected
 * account by SID. BeginListening builds an XPath query from the AccountEvents ids, keeps only
 * events whose TargetDomainName equals the machine name, and attaches AccountOperation to an
 * EventLogWatcher. AccountOperation reads the TargetSid from each record. For a deletion it looks
 * up the stored UserInfo in the local database by that SID, and for other events it sends only the
 * SID. Results and errors are posted through the AsyncOperation captured when listening began.
 * StopListening and Dispose detach and dispose the watcher.
 */
using Core.EventLogger;
using Core.User.Common;
using Microsoft.EntityFrameworkCore;
using TelmeVo.Agent.LocalDataBase;
using TelmeVo.Agent.LocalDataBase.Models;
using TelmeVo.Agent.Notifications.Enums;
using TelmeVo.Agent.Notifications.Interfaces;
using TelmeVo.Agent.Notifications.Models;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Threading.Tasks;

namespace TelmeVo.Agent.Notifications
{
    public class LocalAccountChanges : ILocalAccountChanges
    {
        private Action<ChangedObjectValues> _response;
        private Action<Exception> _error;
        private AsyncOperation _asyncOp;
        private readonly IEventLogger _eventLogger;
        private readonly ILocalDataBase _localDataBase;
        private EventLogWatcher _eventWatcher = null;
        private EventHandler<EventRecordWrittenEventArgs> _accountEventHandler = null;
        private bool disposedValue;

        public LocalAccountChanges(IEventLogger eventLogger, ILocalDataBase localDataBase)
        {
            _eventLogger = eventLogger;
            _localDataBase = localDataBase;
        }

        /// <summary>
        /// Any setup failure is logged and swallowed; the error callback is not called.
        /// </summary>
        public void BeginListening(Action<ChangedObjectValues> response, Action<Exception> error)
        {
            try
            {
                _response = response;
                _error = error;
                // Captures the caller's synchronization context for every later Post.
                _asyncOp = AsyncOperationManager.CreateOperation(null);

                var machineName = Environment.MachineName;
                int[] eventIDs = { (int)AccountEvents.UserAdded, (int)AccountEvents.UserEnabled, (int)AccountEvents.UserDisabled, (int)AccountEvents.DeleteUser, (int)AccountEvents.UserChanged, (int)AccountEvents.UserChangedLocal };
                // For ids A and B the finished query reads *[System[(EventID=A or EventID=B)] and
                // EventData[Data[@Name='TargetDomainName'] and (Data='HOST')]], with the machine
                // name in place of HOST.
                string queryString = "*[System[(";

                for (int i = 0; i < eventIDs.Length; i++)
                {
                    if (i > 0) queryString += " or ";
                    queryString += $"EventID={eventIDs[i]}";
                }

                string targetMachineNameFilter = " and EventData[Data[@Name='TargetDomainName'] and (Data='" + machineName + "')]]";
                queryString += ")]" + targetMachineNameFilter;
                EventLogQuery eventLogQuery = new EventLogQuery("Security", PathType.LogName, queryString);

                _eventWatcher = new EventLogWatcher(eventLogQuery);
                _accountEventHandler = new EventHandler<EventRecordWrittenEventArgs>(AccountOperation);

                _eventWatcher.EventRecordWritten += _accountEventHandler;
                // Events are delivered only after Enabled is set, on a thread the watcher chooses.
                _eventWatcher.Enabled = true;
            }
            catch (Exception ex)
            {
                _eventLogger.Log($"Unable to start local account change event listener: " + ex.ToString(), EventLogEntryType.Information, 12000);
            }
        }

        private void AccountOperation(object sender, EventRecordWrittenEventArgs arg)
        {
            try
            {
                if (arg.EventRecord != null)
                {
                    // The cast is needed for GetPropertyValues, which evaluates XPath selectors
                    // against the record.
                    EventLogRecord eventLogRecord = (EventLogRecord)arg.EventRecord;
                    string targetSid = string.Empty;
                    string xPathToTargetSid = "Event/EventData/Data[@Name='TargetSid']";
                    using (EventLogPropertySelector targetSidSelector = new EventLogPropertySelector(new[] { xPathToTargetSid }))
                    {
                        if (targetSidSelector != null)
                        {
                            // The selector has one path, so index 0 holds the TargetSid value.
                            targetSid = eventLogRecord.GetPropertyValues(targetSidSelector)[0].ToString();

                            switch (eventLogRecord.Id)
                            {
                                // These ids are not in the query and produce no notification if
                                // they occur.
                                case (int)AccountEvents.DisableUser:
                                case (int)AccountEvents.EnableUser:
                                case (int)AccountEvents.PasswordChange:
                                    break;

                                // A deleted account can no longer be resolved from its SID, so its
                                // stored record is used instead.
                                case (int)AccountEvents.DeleteUser:
                                    ExecuteAccountAction(_response, _asyncOp, targetSid, true);
                                    break;

                                case (int)AccountEvents.UserAdded:
                                case (int)AccountEvents.UserDisabled:
                                case (int)AccountEvents.UserEnabled:
                                case (int)AccountEvents.UserChanged:
                                case (int)AccountEvents.UserChangedLocal:
                                    ExecuteAccountAction(_response, _asyncOp, targetSid, false);
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while reading or handling a record is posted to the error callback.
                _asyncOp.Post(m =>
                {
                    _error(e);
                }, null);
            }
        }

        public void StopListening()
        {
            if (_eventWatcher != null)
            {
                // The handler is detached before the watcher is disabled and disposed.
                _eventWatcher.EventRecordWritten -= _accountEventHandler;
                _eventWatcher.Enabled = false;
            }

            _eventWatcher?.Dispose();
            // Clearing the field makes a second call harmless and lets BeginListening create a new
            // watcher.
            _eventWatcher = null;
        }

        private void ExecuteAccountAction(Action<ChangedObjectValues> response, AsyncOperation asyncOp, string sid, bool isDelete)
        {
            UserInfo user = null;
            ChangedUserValues changedValue = null;

            if (isDelete)
            {
                // Wait blocks the watcher's thread until the database lookup has filled user
                // through the closure.
                Task.Run(async () =>
                {
                    user = await _localDataBase.Find<DbSet<UserInfo>, UserInfo>(_localDataBase.UserInfo, x => x.SID == sid);
                }).Wait();
                // A deletion with no stored record for the SID is not reported.
                if (user != null)
                {
                    changedValue = new ChangedUserValues(sid, user);
                }
            }
            else
            {
                // Non-delete events carry only the SID.
                changedValue = new ChangedUserValues(sid);
            }

            if (changedValue != null)
            {
                var changedObject = new ChangedObjectValues()
                {
                    ObjectType = ChangeObjectTypes.User,
                    ChangedValues = changedValue
                };

                asyncOp.Post(m =>
                {
                    response(changedObject);
                }, null);
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Stops the watcher only when disposing is true; disposedValue makes later calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.StopListening();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
