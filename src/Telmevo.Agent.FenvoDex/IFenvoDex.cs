/*
 * Declares the asynchronous client the agent uses to talk to its server: an Init step that takes a
 * FenvoDexParams, configuration download, version and checksum queries, install, update and
 * uninstall result reports, file uploads, a passwordless login request and end-user elevation
 * requests. The interface extends IDisposable, so whoever owns an implementation ends its
 * lifetime.
 */
using Telmevo.Agent.FenvoDex.Models;
using System;
using System.Threading.Tasks;

namespace Telmevo.Agent.FenvoDex
{
  public interface IFenvoDex : IDisposable
  {
    bool Init(FenvoDexParams fenvoDexParams);

    /// <summary>
    /// There are two overloads: this one identifies the caller by install token and customer Guid,
    /// and the next one by agent Guid and password.
    /// </summary>
    Task<AgentConfiguration> DownloadConfiguration(string installToken, Guid customerGuid, string apiUri, string qpUniqueAgentId);
    Task<AgentConfiguration> DownloadConfiguration(Guid agentId, string password, string apiUri, string qpUniqueAgentId);
    Task<AgentVersionInfo> GetNewestAgentVersion(System.Version currentVersion, string qpUniqueAgentId);
    Task<bool> SendInstallResult(string customerGuid, string installToken, bool success, string apiUrl, string qpUniqueAgentId);
    Task<bool> SendUpdateResult(string customerGuid, string password, bool success, string apiUrl, string qpUniqueAgentId);
    Task<bool> SendUninstallResult(string customerGuid, string password, bool success, string apiUrl, string qpUniqueAgentId);

    Task<bool> UploadSnapshotFileAsync(string file, string contentType, string qpUniqueAgentId);
    Task<bool> UploadAgentLogsAsync(string file, string contentType, string qpUniqueAgentId);
    Task<Sha256SumResponse> CheckSumNewestAgent(string sha256Sum, string qpUniqueAgentId);
    Task<PasswordlessResponse> PasswordlessLoginRequest(string email, string requestID);

    Task<EndUserElevationResponse> EndUserElevationRequest(EndUserElevationRequest request);
    Task<EndUserElevationResponse> EndUserElevationRequestComplete(EndUserElevationRequestComplete requestComplete);
  }
}
