/*
 * Watches an Active Directory domain for object changes through an LDAP change-notification search
 * and reports each change through callbacks. Init must run before BeginListening: it stores the
 * services and builds a signed and sealed connection, and BeginListening then opens one long-lived
 * asynchronous subtree search whose partial results arrive in ADChangesCallback. Each entry is
 * classified by its objectClass values as a user, a domain or group policy object, or a security
 * group. Users and groups go to the response callback, while policy changes run the update
 * delegate. Callbacks are posted through the AsyncOperation captured in BeginListening. Open
 * requests are kept in a set so StopListening and Dispose can abort them.
 */
using Core.ADService;
using Core.ADService.Utils;
using Core.DomainService.Interfaces;
using TelmeVo.Agent.Notifications.Enums;
using TelmeVo.Agent.Notifications.Interfaces;
using TelmeVo.Agent.Notifications.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading.Tasks;

namespace TelmeVo.Agent.Notifications
{
    public class ADAccountChanges : IADAccountChanges
    {
        private IDomainService _domainService;
        /// <summary>
        /// The single "*" asks the server for every user attribute of each changed entry.
        /// </summary>
        private readonly string[] AttributeList = new string[] { "*" };
        private LdapConnection connection = null;
        /// <summary>
        /// Requests still open; AbortRequest removes entries, and Dispose sets the field to null.
        /// </summary>
        private HashSet<IAsyncResult> results = new HashSet<IAsyncResult>();
        private AsyncOperation _asyncOp = null;
        private Action<ChangedObjectValues> _response = null;
        private Action<Exception> _error = null;
        private IADService _aDService;
        private Func<Task> _updatedDomainPolicyAsync;
        private ADUtils _aDUtils = new ADUtils();
        private bool disposedValue;

        public bool Init(IDomainService domainService, IADService aDService, Func<Task> updatedDomainPolicyAsync, string server = "localhost")
        {
            _domainService = domainService;
            _aDService = aDService;
            _updatedDomainPolicyAsync = updatedDomainPolicyAsync;
            // The current domain policy name is the LDAP host, and server is used only when that
            // name is null; a null domain service throws here.
            var name = _domainService.GetCurrentDomainPolicy().Name;

            if (server.IsNullOrEmpty())
            {
                throw new ArgumentNullException(nameof(server));
            }
            // With AutoBind on, the connection binds by itself before its first request.
            connection = new LdapConnection(new LdapDirectoryIdentifier(name ?? server))
            {
                AutoBind = true,
            };

            connection.SessionOptions.ProtocolVersion = 3;
            // Referrals are not followed, so only the directory named above answers.
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
            connection.SessionOptions.Sealing = true;
            connection.SessionOptions.Signing = true;

            // True only when the connection exists and both the AD service and the update delegate
            // were given.
            return connection != null && _aDService != null && _updatedDomainPolicyAsync != null;
        }

        public void BeginListening(Action<ChangedObjectValues> response, Action<Exception> error)
        {
            // The policy's distinguished name is the search base, and it is read before the
            // response check.
            string domainName = _domainService.GetCurrentDomainPolicy().DistinguishedName;

            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            _response = response;
            _error = error;
            // Captures the caller's synchronization context; every later Post runs there.
            _asyncOp = AsyncOperationManager.CreateOperation(null);

            SearchRequest request = new SearchRequest(domainName, "(objectClass=*)", SearchScope.Subtree, AttributeList);
            // The notification control keeps the search open, and the server sends each changed
            // object as a partial result.
            request.Controls.Add(new DirectoryNotificationControl());

            IAsyncResult result = null;
            try
            {
                // With this partial-result mode the callback runs on each batch, and the request
                // may stay open for 30 days.
                result = connection.BeginSendRequest(request, TimeSpan.FromDays(30), PartialResultProcessing.ReturnPartialResultsAndNotifyCallback, ADChangesCallback, null);
                results.Add(result);
            }
            catch (LdapException e)
            {
                // If BeginSendRequest throws, result is still null, so AbortRequest returns at
                // once and only the error is reported.
                AbortRequest(result);
                ErrorCallback(e);
            }
        }

        public void StopListening()
        {
            // Iterates over a copy because AbortRequest removes items from the set.
            foreach (var result in results.ToList())
            {
                AbortRequest(result);
            }
        }

        private void AbortRequest(IAsyncResult result)
        {
            if (result == null)
            {
                return;
            }
            // Only requests that are still running are aborted, and every one is dropped from the
            // set.
            if (!result.IsCompleted)
            {
                connection.Abort(result);
            }
            results.Remove(result);
            result = null;
        }

        private void ADChangesCallback(IAsyncResult readResult)
        {
            try
            {
                // Collects the entries that arrived for this request since the last call.
                PartialResultsCollection partialResults = connection.GetPartialResults(readResult);
                foreach (SearchResultEntry entry in partialResults)
                {
                    var attributes = entry.Attributes["objectclass"].GetValues(typeof(string));
                    // The count must be exact, so an entry with a fifth class value is not treated
                    // as a user.
                    if (attributes.Count() == 4 && attributes.Contains("top") && attributes.Contains("organizationalPerson") && attributes.Contains("person") && attributes.Contains("user"))
                    {
                        //User change
                        ChangedUserValues changedValue = new ChangedUserValues(entry, _domainService.GetCurrentDomainPolicy());
                        // Excluded accounts are matched by sAMAccountName and produce no
                        // notification.
                        if (!_aDUtils.GetExcludedUserList().Contains(changedValue.SamAccountName))
                        {
                            var user = _aDService.GetUserById(changedValue.Id, true);
                            // When the AD lookup finds no user, the password flag keeps the value
                            // that ChangedUserValues set.
                            if (user != null)
                            {
                                changedValue.UserCannotChangePassword = user.UserCannotChangePassword;
                            }

                            var changedObject = new ChangedObjectValues()
                            {
                                ObjectType = ChangeObjectTypes.User,
                                ChangedValues = changedValue
                            };

                            _asyncOp.Post(e =>
                            {
                                _response(changedObject);
                            }, null);
                        }
                    }
                    else if ((attributes.Count() == 3 && attributes.Contains("top") && attributes.Contains("domain") && attributes.Contains("domainDNS")) || attributes.Contains("groupPolicyContainer"))
                    {
                        //Domain policy change
                        _asyncOp.Post(e =>
                        {
                            // The posted delegate blocks on Result until the policy update
                            // delegate finishes, so the captured context waits for it.
                            _ = Task.Run(async () =>
                            {
                                var tcs = new TaskCompletionSource<bool>();
                                await UpdatedDomainPolicyAsync();
                                tcs.SetResult(true);
                                return await tcs.Task;
                            }).Result;
                        }, null);
                    }
                    else if (attributes.Count() == 2 && attributes.Contains("top") && attributes.Contains("group"))
                    {
                        //Security group change
                        var values = entry.Attributes["name"].GetValues(typeof(string));
                        // For groups, the payload is the first value of the name attribute as a
                        // string, not a ChangedUserValues.
                        var changedObject = new ChangedObjectValues()
                        {
                            ObjectType = ChangeObjectTypes.SecurityGroup,
                            ChangedValues = values[0]
                        };
                        _asyncOp.Post(e =>
                        {
                            _response(changedObject);
                        }, null);
                    }
                }
            }
            catch (LdapException e)
            {
                // Only LdapException is caught here; the request is dropped, so no further changes
                // arrive until BeginListening runs again.
                AbortRequest(readResult);
                ErrorCallback(e);
            }
        }

        /// <summary>
        /// Errors are posted to the captured context, and they are dropped when no error handler
        /// was given.
        /// </summary>
        private void ErrorCallback(Exception e)
        {
            if (_error != null)
            {
                _asyncOp.Post(m =>
                {
                    _error(e);
                }, null);
            }
        }

        private async Task UpdatedDomainPolicyAsync()
        {
            if (_updatedDomainPolicyAsync != null)
            {
                await _updatedDomainPolicyAsync();
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Open requests are aborted before the connection is disposed; disposedValue makes later
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (connection != null && results != null)
                    {
                        this.StopListening();
                        connection.Dispose();
                    }
                }
                connection = null;
                results = null;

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
