using Core.CheckSumUtils.Helpers;
using Core.Constants;
using Core.EventLogger;
using Core.EventLogger.Enums;
using Microsoft.EntityFrameworkCore;
using TelmeVo.Agent.LocalDataBase;
using TelmeVo.Agent.LocalDataBase.Models;
using Telmevo.Agent.FenvoDex;
using Telmevo.Agent.FenvoDex.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Telmevo.Agent.EndUserElevation
{
    /// <summary>
    /// Owns the UAC and tray pipe servers, sends elevation requests to the cloud and grants the
    /// local Administrators membership for the approved time. Durations from the cloud, and the
    /// Duration column, are in minutes; the tray's countdown is sent in seconds.
    /// </summary>
    public class EndUserElevation : IEndUserElevation
    {
        #region "Private Vars"
        private const string AdministratorsSid = "S-1-5-32-544";
        private const int MemberAlreadyInGroup = -2147023518;
        private const int MemberNotInGroup = -2147023519;
        // The tray shows its expiry warning from five minutes before the end.
        private static readonly TimeSpan WarningTime = TimeSpan.FromMinutes(5);

        private EndUserElevationUACServer _uacServer;
        private EndUserElevationTrayServer _trayServer;
        private IEventLogger _eventLogger;
        private IFenvoDex _fenvoDex;
        private ILocalDataBase _localDataBase;
        // One timer per open request, keyed by request id; it fires at the warning and at the end.
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();
        // Activation, completion and resend run one at a time so a row is never completed twice.
        private readonly SemaphoreSlim _requestsLock = new SemaphoreSlim(1, 1);
        #endregion

        #region "Public Methods"
        public void Init(IEventLogger eventLogger, IFenvoDex fenvoDex, ILocalDataBase localDataBase)
        {
            _eventLogger = eventLogger;
            _fenvoDex = fenvoDex;
            _localDataBase = localDataBase;

            // The back-references must be set before Start, because the tray server calls
            // UpdateRequestStatusAsync as soon as a client connects.
            _uacServer = new EndUserElevationUACServer { EndUserElevation = this };
            _trayServer = new EndUserElevationTrayServer { EndUserElevation = this };
            _uacServer.Start(_eventLogger);
            _trayServer.Start(_eventLogger);

            _ = ResumeRequestsAsync();
        }

        /// <summary>
        /// Sends the credential provider's request to the cloud. A failure still gives a response,
        /// with status IS_ERROR, so the credential provider and the tray are told.
        /// </summary>
        public async Task<EndUserElevationResponse> ProcessRequest(CredentialProviderRequest request)
        {
            try
            {
                var elevationRequest = new EndUserElevationRequest
                {
                    AccountSID = request.AccountId,
                    AccountName = request.AccountName,
                    RequestReason = request.Reason,
                    RequestOrigin = request.Origin,
                    AccountPrivileges = request.AccountGroups,
                    ProgramDetails = GetProgramDetails(request),
                    CertificateInfo = GetCertificateInfo(request.FilePath)
                };
                EndUserElevationResponse response = await _fenvoDex.EndUserElevationRequest(elevationRequest);

                // The UAC server maps a rejection by its reason, so a bare status is carried there.
                if (response.Status != (int)EndUserElevationStatus.PENDING && response.RejectReason == null)
                    response.RejectReason = ((EndUserElevationStatus)response.Status).ToString();
                return response;
            }
            catch (Exception e)
            {
                _eventLogger.Log("End user elevation request failed: " + e.Message, EventLogEntryType.Error, (int)LoggerCodes.END_USER_ELEVATION_REQUEST_FAILED);
                return new EndUserElevationResponse { Status = (int)EndUserElevationStatus.IS_ERROR, Message = e.Message };
            }
        }

        public async Task UpdateConfig()
        {
            try
            {
                await SendCommandToAllTrayClients(new { command = (int)EndUserElevationCommands.UpdateConfig });
            }
            catch (Exception e)
            {
                _eventLogger.Log("Failed to send the configuration update to the tray clients: " + e.Message, EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_CONFIG_FAILED);
            }
        }

        /// <summary>
        /// A response from the UAC server is sent in the keys the tray client reads.
        /// </summary>
        public Task SendCommandToTrayClient(string userSid, object commandData)
        {
            if (commandData is EndUserElevationResponse response)
            {
                commandData = new { command = response.Command, status = response.Status, message = response.RejectReason ?? response.Message };
            }
            return _trayServer.SendCommandToTrayClient(userSid, commandData);
        }

        public Task SendCommandToAllTrayClients(object commandData)
        {
            return _trayServer.SendCommandToAllTrayClients(commandData);
        }

        /// <summary>
        /// Tells the user's tray the request was approved; duration is in minutes.
        /// </summary>
        public void ApproveRequest(string accountId, string activationLink, int duration)
        {
            Forget(_trayServer.ApproveRequest(accountId, activationLink, duration));
        }

        public void DenyRequest(string accountId)
        {
            Forget(_trayServer.DenyRequest(accountId));
        }

        /// <summary>
        /// Sends the open request's remaining time to the user's tray, or completes the request
        /// when its time is over. Never throws: the tray server calls it on connect.
        /// </summary>
        public async Task UpdateRequestStatusAsync(string accountId)
        {
            try
            {
                ElevationRequest request = await _localDataBase.Find<DbSet<ElevationRequest>, ElevationRequest>(_localDataBase.ElevationRequests, r => r.AccountSID == accountId && r.CompletedAt == null);
                if (request == null)
                    return;

                TimeSpan remaining = GetRemainingTime(request);
                if (remaining < TimeSpan.FromSeconds(1))
                {
                    await CompleteRequestAsync(accountId);
                    return;
                }

                ScheduleTimer(request);
                await _trayServer.ActivateRequest(accountId, (int)remaining.TotalSeconds);
            }
            catch (Exception e)
            {
                _eventLogger.Log($"Failed to update the elevation request status for {accountId}: {e.Message}", EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_REQUEST_ERROR);
            }
        }

        /// <summary>
        /// Puts the account into the local Administrators group for duration minutes and stores
        /// the request. An already stored request id is reported as activated.
        /// </summary>
        public async Task<bool> ActivateRequestAsync(string requestId, string accountId, int duration)
        {
            await _requestsLock.WaitAsync();
            try
            {
                if (await _localDataBase.Find<DbSet<ElevationRequest>, ElevationRequest>(_localDataBase.ElevationRequests, r => r.RequestId == requestId) != null)
                    return true;

                SetAdministratorsMember(accountId, true);

                var request = new ElevationRequest
                {
                    RequestId = requestId,
                    AccountSID = accountId,
                    ActivatedAt = DateTime.UtcNow,
                    Duration = duration
                };
                await _localDataBase.Add(_localDataBase.ElevationRequests, request);
                await _localDataBase.SaveAllChangesAsync();

                ScheduleTimer(request);
                await _trayServer.ActivateRequest(accountId, (int)TimeSpan.FromMinutes(duration).TotalSeconds);
                return true;
            }
            catch (Exception e)
            {
                _eventLogger.Log($"Failed to activate the elevation request {requestId} for {accountId}: {e.Message}", EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_ACTIVATION_ERROR);
                return false;
            }
            finally
            {
                _requestsLock.Release();
            }
        }

        /// <summary>
        /// Ends the account's open request: the Administrators membership is removed, the row is
        /// completed, the tray is told and the cloud gets completeRequest. A failed send is left
        /// for SendPendingCompletedRequests.
        /// </summary>
        public async Task<bool> CompleteRequestAsync(string accountSID)
        {
            await _requestsLock.WaitAsync();
            try
            {
                ElevationRequest request = await _localDataBase.Find<DbSet<ElevationRequest>, ElevationRequest>(_localDataBase.ElevationRequests, r => r.AccountSID == accountSID && r.CompletedAt == null);
                if (request == null)
                    return false;

                StopTimer(request.RequestId);
                SetAdministratorsMember(accountSID, false);

                request.CompletedAt = DateTime.UtcNow;
                await _localDataBase.SaveAllChangesAsync();
                _eventLogger.Log($"Elevation Request Completed\nRequest Id: {request.RequestId}\nAccount SID: {accountSID}", EventLogEntryType.Information, (int)LoggerCodes.ENDUSERELEVATION_REQUEST_COMPLETED);

                await _trayServer.CompleteRequest(accountSID);
                await SendCompletedRequestAsync(request);
                return true;
            }
            catch (Exception e)
            {
                _eventLogger.Log($"Failed to complete the elevation request for {accountSID}: {e.Message}", EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_COMPLETE_ERROR);
                return false;
            }
            finally
            {
                _requestsLock.Release();
            }
        }

        /// <summary>
        /// Resends completions the cloud did not get; a completed row stays stored until then.
        /// </summary>
        public async Task SendPendingCompletedRequests()
        {
            await _requestsLock.WaitAsync();
            try
            {
                IEnumerable<ElevationRequest> completed = await _localDataBase.FindAll<DbSet<ElevationRequest>, ElevationRequest>(_localDataBase.ElevationRequests, r => r.CompletedAt != null);
                foreach (ElevationRequest request in completed)
                {
                    await SendCompletedRequestAsync(request);
                }
            }
            catch (Exception e)
            {
                _eventLogger.Log("Failed to send the pending elevation completions: " + e.Message, EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_COMPLETE_ERROR);
            }
            finally
            {
                _requestsLock.Release();
            }
        }
        #endregion

        #region "Private Methods"
        private async Task ResumeRequestsAsync()
        {
            try
            {
                IEnumerable<ElevationRequest> open = await _localDataBase.FindAll<DbSet<ElevationRequest>, ElevationRequest>(_localDataBase.ElevationRequests, r => r.CompletedAt == null);
                foreach (ElevationRequest request in open)
                {
                    // An overdue request gets a timer due at once, which completes it.
                    ScheduleTimer(request);
                }
            }
            catch (Exception e)
            {
                _eventLogger.Log("Failed to resume the open elevation requests: " + e.Message, EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_REQUEST_ERROR);
            }
        }

        /// <summary>
        /// Sends completeRequest and removes the row once the cloud has it. Callers hold the lock.
        /// </summary>
        private async Task SendCompletedRequestAsync(ElevationRequest request)
        {
            try
            {
                await _fenvoDex.EndUserElevationRequestComplete(new EndUserElevationRequestComplete
                {
                    RequestId = request.RequestId,
                    ExpiredAt = DateTime.SpecifyKind(request.CompletedAt.Value, DateTimeKind.Utc),
                    LoggedOff = false
                });
                _localDataBase.Remove(_localDataBase.ElevationRequests, request);
                await _localDataBase.SaveAllChangesAsync();
            }
            catch (Exception e)
            {
                _eventLogger.Log($"Failed to send the completion of elevation request {request.RequestId}: {e.Message}", EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_COMPLETE_ERROR);
            }
        }

        private static TimeSpan GetRemainingTime(ElevationRequest request)
        {
            return request.ActivatedAt.AddMinutes(request.Duration) - DateTime.UtcNow;
        }

        /// <summary>
        /// Sets the request's timer to fire at the warning time, or at the end once that has
        /// passed; each firing runs UpdateRequestStatusAsync.
        /// </summary>
        private void ScheduleTimer(ElevationRequest request)
        {
            TimeSpan remaining = GetRemainingTime(request);
            TimeSpan due = remaining > WarningTime ? remaining - WarningTime : remaining;
            if (due < TimeSpan.Zero)
                due = TimeSpan.Zero;

            string accountSid = request.AccountSID;
            lock (_timers)
            {
                if (_timers.TryGetValue(request.RequestId, out Timer old))
                    old.Dispose();
                _timers[request.RequestId] = new Timer(state => UpdateRequestStatusAsync(accountSid), null, due, Timeout.InfiniteTimeSpan);
            }
        }

        private void StopTimer(string requestId)
        {
            lock (_timers)
            {
                if (_timers.TryGetValue(requestId, out Timer timer))
                {
                    timer.Dispose();
                    _timers.Remove(requestId);
                }
            }
        }

        /// <summary>
        /// Adds the account to, or removes it from, the local Administrators group through the
        /// machine's account store, as LocalAccountService changes group members. An account
        /// the machine does not hold (a domain account) is given by its SID path.
        /// </summary>
        private void SetAdministratorsMember(string accountSid, bool isMember)
        {
            using (var principalContext = new PrincipalContext(ContextType.Machine))
            using (var groupPrincipal = GroupPrincipal.FindByIdentity(principalContext, AdministratorsSid))
            using (var userAccount = UserPrincipal.FindByIdentity(principalContext, IdentityType.Sid, accountSid))
            {
                if (groupPrincipal == null)
                {
                    throw new Exception(string.Format(ErrorMessages.JitGetSgFailed, AdministratorsSid));
                }

                string memberPath = userAccount != null ? ((DirectoryEntry)userAccount.GetUnderlyingObject()).Path : "WinNT://" + accountSid;
                var groupDirectoryEntry = groupPrincipal.GetUnderlyingObject() as DirectoryEntry;
                try
                {
                    groupDirectoryEntry.Invoke(isMember ? "Add" : "Remove", new object[] { memberPath });
                }
                catch (TargetInvocationException exception)
                {
                    // Already a member on add, or not a member on remove, is the state wanted.
                    int errorCode = exception.InnerException.HResult;
                    if (errorCode != (isMember ? MemberAlreadyInGroup : MemberNotInGroup))
                        throw exception.GetBaseException();
                }
            }
        }

        private ProgramDetails GetProgramDetails(CredentialProviderRequest request)
        {
            var programDetails = new ProgramDetails { ProgramPath = request.FilePath, CLSID = request.DLLCLSID, ProgramName = request.DLLDescription };
            try
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(request.FilePath);
                programDetails.FileName = Path.GetFileName(request.FilePath);
                programDetails.FileVersion = versionInfo.FileVersion;
                programDetails.ProductVersion = versionInfo.ProductVersion;
                programDetails.ProgramPublisher = versionInfo.CompanyName;
                // A DLL started through its CLSID is named by the description the provider sent.
                if (string.IsNullOrEmpty(programDetails.ProgramName))
                    programDetails.ProgramName = string.IsNullOrEmpty(versionInfo.FileDescription) ? versionInfo.ProductName : versionInfo.FileDescription;
                programDetails.FileDriveType = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(request.FilePath))).DriveType.ToString();
                programDetails.FileHash = Sha256SumComputeHelper.GetSHA256Sum(request.FilePath);
            }
            catch (Exception e)
            {
                _eventLogger.Log($"Failed to read the program details of {request.FilePath}: {e.Message}", EventLogEntryType.Warning, (int)LoggerCodes.GET_PROGRAM_DETAILS_FAILED);
            }
            return programDetails;
        }

        /// <summary>
        /// The Authenticode signer of the file, or null when the file is not signed.
        /// </summary>
        private CertificateInfo GetCertificateInfo(string filePath)
        {
            try
            {
                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.Build(certificate);
                    return new CertificateInfo
                    {
                        Issuer = certificate.Issuer,
                        Subject = certificate.Subject,
                        ValidFrom = certificate.NotBefore,
                        ValidTo = certificate.NotAfter,
                        CertificationPath = string.Join(" > ", chain.ChainElements.Cast<X509ChainElement>().Reverse().Select(e => e.Certificate.GetNameInfo(X509NameType.SimpleName, false))),
                        Details = new CertificateDetails
                        {
                            SerialNumber = certificate.SerialNumber,
                            PublicKey = certificate.GetPublicKeyString(),
                            Algorithm = certificate.SignatureAlgorithm.FriendlyName,
                            Thumbprint = certificate.Thumbprint,
                            Policies = certificate.Extensions["2.5.29.32"]?.Format(false),
                            KeyUsage = certificate.Extensions["2.5.29.15"]?.Format(false),
                            CrlDistributionPoints = certificate.Extensions["2.5.29.31"]?.Format(false),
                            Constraints = certificate.Extensions["2.5.29.19"]?.Format(false),
                            AuthorityInfoAccess = certificate.Extensions["1.3.6.1.5.5.7.1.1"]?.Format(false)
                        }
                    };
                }
            }
            catch (Exception e)
            {
                _eventLogger.Log($"No certificate read from {filePath}: {e.Message}", EventLogEntryType.Warning, (int)LoggerCodes.GET_CERTIFICATE_INFO_FAILED);
                return null;
            }
        }

        /// <summary>
        /// Lets a tray notification run on without the caller waiting, logging its failure.
        /// </summary>
        private async void Forget(Task task)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                _eventLogger.Log("Failed to send a command to the tray client: " + e.Message, EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_CLIENT_ERROR);
            }
        }
        #endregion

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _uacServer?.Dispose();
                    _trayServer?.Dispose();
                    lock (_timers)
                    {
                        foreach (Timer timer in _timers.Values)
                        {
                            timer.Dispose();
                        }
                        _timers.Clear();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
