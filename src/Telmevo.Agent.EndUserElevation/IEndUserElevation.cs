/*
 * Defines the contract for a disposable end-user elevation service: its dependencies come through
 * Init rather than a constructor, and its members process credential provider requests, refresh
 * configuration, send commands to tray clients, and approve, deny, activate and complete requests.
 */
using Core.EventLogger;
using TelmeVo.Agent.LocalDataBase;
using Telmevo.Agent.EndUserElevation;
using Telmevo.Agent.FenvoDex;
using Telmevo.Agent.FenvoDex.Models;
using System;
using System.Threading.Tasks;

namespace Telmevo.Agent.EndUserElevation
{
    public interface IEndUserElevation : IDisposable
    {
        void Init(IEventLogger eventLogger, IFenvoDex fenvoDex, ILocalDataBase localDataBase);
        Task<EndUserElevationResponse> ProcessRequest(CredentialProviderRequest request);
        Task UpdateConfig();
        Task SendCommandToTrayClient(string userSid, object commandData);
        Task SendCommandToAllTrayClients(object commandData);
        /// <summary>
        /// Unlike the Task-returning request operations, these return void, so callers cannot await
        /// them or read a result.
        /// </summary>
        void ApproveRequest(string accountId, string activationLink, int duration);
        void DenyRequest(string accountId);
        Task UpdateRequestStatusAsync(string accountId);
        Task<bool> ActivateRequestAsync(string requestId, string accountId, int duration);
        Task<bool> CompleteRequestAsync(string accountSID);
        Task SendPendingCompletedRequests();
    }
}
