/*
 * Wraps the agent's calls to a remote API: each method builds an anonymous or typed payload, posts
 * it through the shared consumer API, and either maps fields from the dynamic response data into a
 * model or throws with the response message. Init must run first, since every method uses the
 * stored consumer API and many also read the API URI, agent id and password from the stored
 * configuration. The install-time and update-time configuration downloads and the result
 * notifications take the URI and credentials as arguments instead. Every method resets the API URI
 * before posting, because one consumer API instance is shared by all calls.
 */
using Core.Configuration;
using Core.ConsumerAPI;
using Core.RegistryHelper;
using Microsoft.Win32;
using Telmevo.Agent.FenvoDex.Models;
using System;
using System.Dynamic;
using System.Threading.Tasks;
namespace Telmevo.Agent.FenvoDex
{
    /// <summary>
    /// Holds no per-request state; results depend only on the two references set by Init and on the
    /// arguments of each call.
    /// </summary>
    public class FenvoDex : IFenvoDex, IDisposable
    {
        /// <summary>
        /// Consumer API used for every request; its URI is changed by each method before posting.
        /// </summary>
        IConsumerAPI _api;
        /// <summary>
        /// Supplies ApiUri, AgentId, Password and qpUniqueAgentId to the methods that act for an
        /// already configured agent.
        /// </summary>
        IConfiguration _configuration;
        /// <summary>
        /// Stores the configuration and consumer API for later calls; a null parameter object or a
        /// null member throws ArgumentException.
        /// </summary>
        public bool Init(FenvoDexParams fenvoDexParams)
        {
            if (fenvoDexParams is null)
            {
                throw new ArgumentException("Invalid argument");
            }

            if (fenvoDexParams.Configuration is null
                || fenvoDexParams.ConsumerAPI is null)
            {
                throw new ArgumentException("Invalid argument");
            }

            _configuration = fenvoDexParams.Configuration;
            _api = fenvoDexParams.ConsumerAPI;
            // Both values were checked just above, so any call that returns yields true.
            return fenvoDexParams.Configuration != null && fenvoDexParams.ConsumerAPI != null;
        }

        /// <summary>
        /// Download agent config data
        /// </summary>
        /// <param name="installToken">The install token</param>
        /// <param name="customerGuid">The customer guid</param>
        /// <param name="apiUri">The api uri</param>
        /// <param name="qpUniqueAgentId">The device unique Id</param>
        /// <returns>the new agent configuration</returns>
        public async Task<AgentConfiguration> DownloadConfiguration(string installToken, Guid customerGuid, string apiUri, string qpUniqueAgentId)
        {
            // Exceptions raised inside, including those for failed or empty responses, reach the
            // caller through the catch below.
            try
            {
                var res = new AgentConfiguration();
                // Uses the URI passed in rather than the stored configuration, so this works
                // before the agent has its own configuration.
                _api.SetApiUri(apiUri);
                var data = new
                {
                    qpUniqueAgentId = qpUniqueAgentId,
                    installToken = installToken,
                    customerGuid = customerGuid.ToString(),
                };
                // The result carries a Success flag, a Message used on failure and a dynamic Data
                // body.
                var result = await _api.PostDataAsync(Constants.GetAgentConfig, data);
                if (result.Success)
                {
                    dynamic datas = result.Data;
                    // All seven fields must be present, or the response counts as empty and the
                    // else branch throws; tenantLogoPath is optional and is not part of this
                    // check.
                    if (datas != null && datas.agentId != null && datas.password != null && datas.messageUri != null
                        && datas.isFirstInstall != null && datas.customGPO != null && datas.allowedRoles != null)
                    {
                        //set agentConfig
                        res.AgentId = datas.agentId;
                        res.Password = datas.password;
                        res.MessagingUri = datas.messageUri;
                        res.IsFirstInstall = datas.isFirstInstall;
                        res.CustomGPO = datas.customGPO;
                        // The allowedRoles value is turned into a string array through ToObject
                        // rather than assigned directly.
                        res.AllowedRoles = datas.allowedRoles.ToObject<string[]>();
                        string tenantLogoPath = Convert.ToString(datas.tenantLogoPath);
                        // A missing or empty logo path skips the registry write and leaves any
                        // earlier value in place.
                        if (!string.IsNullOrEmpty(tenantLogoPath))
                        {
                            RegistryHelper registry = new();
                            // Writes under HKEY_LOCAL_MACHINE, so the process needs rights to
                            // write that hive or the call can fail.
                            registry.SetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\Telmevo Software", "TenantLogoPath", tenantLogoPath);
                        }
                    }
                    else
                    {
                        throw new Exception("The agent installer received a success response from WelbeNia, but the response body is empty. Be sure that you don't have any proxy or middleware that could affect the agent communication");
                    }
                }
                else
                {
                    // A transport-level failure surfaces as a plain Exception carrying the
                    // server's message.
                    throw new Exception(result.Message);
                }
                return res;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Download agent Update config data
        /// </summary>
        /// <param name="agentId">The agent id</param>
        /// <param name="password">The agent password</param>
        /// <param name="apiUri">The api uri</param>
        /// <param name="qpUniqueAgentId">The device unique Id</param>
        /// <returns>the new agent configuration</returns>
        public async Task<AgentConfiguration> DownloadConfiguration(Guid agentId, string password, string apiUri, string qpUniqueAgentId)
        {
            // Failures, including the one thrown for an unsuccessful result, reach the caller
            // through the catch below.
            try
            {
                var res = new AgentConfiguration();
                _api.SetApiUri(apiUri);
                var data = new
                {
                    qpUniqueAgentId = qpUniqueAgentId,
                    agentId = agentId.ToString(),
                    password = password
                };
                var result = await _api.PostDataAsync(Constants.GetAgentConfigUpdate, data);
                if (result.Success)
                {
                    dynamic datas = result.Data;
                    // Agent id and password come from the arguments, not the response, so the
                    // returned configuration keeps the caller's credentials.
                    res.AgentId = agentId.ToString();
                    res.Password = password;
                    // Unlike the install-time download, no field is checked for null here before
                    // it is read.
                    res.MessagingUri = datas.messageUri;
                    res.MinReconnectionInterval = datas.minReconnectionInterval;
                    res.MaxReconnectionInterval = datas.maxReconnectionInterval;
                    // A negative attempt count becomes null; for example -1 gives null, while 5 is
                    // stored as 5.
                    res.MaxReconnectionAttempts = datas.maxReconectionAttempts < 0 ? null : datas.maxReconectionAttempts;
                    string tenantLogoPath = Convert.ToString(datas.tenantLogoPath);
                    if (!string.IsNullOrEmpty(tenantLogoPath))
                    {
                        RegistryHelper registry = new();
                        // Same registry write as in the install-time download, run only when a
                        // logo path is sent.
                        registry.SetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\Telmevo Software", "TenantLogoPath", tenantLogoPath);
                    }
                }
                else
                {
                    throw new Exception(result.Message);
                }
                return res;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Get the newest agent version info
        /// </summary>
        /// <param name="currentVersion">Current agent version</param>
        /// <param name="qpUniqueAgentId">The device unique Id</param>
        /// <returns>Newest agent version info</returns>
        public async Task<AgentVersionInfo> GetNewestAgentVersion(System.Version currentVersion, string qpUniqueAgentId)
        {
            try
            {
                var res = new AgentVersionInfo();
                // Reads the URI and credentials from the stored configuration, so Init must have
                // been given a configured agent.
                _api.SetApiUri(_configuration.ApiUri);
                var data = new
                {
                    qpUniqueAgentId = qpUniqueAgentId,
                    agentId = _configuration.AgentId,
                    password = _configuration.Password,
                    agentVersion = currentVersion.ToString()
                };
                var result = await _api.PostDataAsync(Constants.GetLatestAgentVersionInfo, data);
                if (result.Success)
                {
                    dynamic datas = result.Data;
                    res.Version = datas.version;
                    res.URL = datas.url;
                    // The response key is the lowercase allowupdate, unlike the camel-case keys
                    // used elsewhere.
                    res.AllowUpdate = datas.allowupdate;
                }
                else
                {
                    throw new Exception(result.Message);
                }
                return res;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Send install agent result
        /// </summary>
        /// <param name="customerGuid">The customer id</param>
        /// <param name="installToken">The install token</param>
        /// <param name="success">The success flag</param>
        /// <param name="apiUrl">The API Url</param>
        /// <param name="qpUniqueAgentId">The device unique Id</param>
        /// <returns>success</returns>
        public async Task<bool> SendInstallResult(string customerGuid, string installToken, bool success, string apiUrl, string qpUniqueAgentId)
        {
            // Sets the caller's URL on the shared API before posting the install outcome.
            _api.SetApiUri(apiUrl);
            var data = new
            {
                qpUniqueAgentId = qpUniqueAgentId,
                customerGuid = customerGuid,
                installToken = installToken,
                deviceName = Environment.MachineName,
                success = success
            };
            var result = await _api.PostDataAsync(Constants.AgentInstallNotification, data);
            if (!result.Success)
            {
                throw new Exception(result.Message);
            }
            // A false result has already thrown, so this returns true whenever it returns.
            return result.Success;
        }

        /// <summary>
        /// Send update agent result
        /// </summary>
        /// <param name="customerGuid">The Device Customer Id</param>
        /// <param name="password">The agent password</param>
        /// <param name="success">The success flag</param>
        /// <param name="apiUrl">The API Url</param>
        /// <param name="qpUniqueAgentId">The device unique Id</param>
        /// <returns>success</returns>
        public async Task<bool> SendUpdateResult(string customerGuid, string password, bool success, string apiUrl, string qpUniqueAgentId)
        {
            _api.SetApiUri(apiUrl);
            var data = new
            {
                qpUniqueAgentId = qpUniqueAgentId,
                customerGuid = customerGuid,
                password = password,
                deviceName = Environment.MachineName,
                success = success
            };
            // Same shape as the install notice, but authenticates with the password instead of an
            // install token.
            var result = await _api.PostDataAsync(Constants.AgentUpdateNotification, data);
            if (!result.Success)
            {
                throw new Exception(result.Message);
            }
            return result.Success;
        }

        /// <summary>
        /// Send uninstall agent result
        /// </summary>
        /// <param name="customerGuid">The Device Customer Id</param>
        /// <param name="password">The agent password</param>
        /// <param name="success">The success flag</param>
        /// <param name="apiUrl">The API Url</param>
        /// <param name="qpUniqueAgentId">The device unique Id</param>
        /// <returns>success</returns>
        public async Task<bool> SendUninstallResult(string customerGuid, string password, bool success, string apiUrl, string qpUniqueAgentId)
        {
            _api.SetApiUri(apiUrl);
            var data = new
            {
                qpUniqueAgentId = qpUniqueAgentId,
                customerGuid = customerGuid,
                password = password,
                deviceName = Environment.MachineName,
                success = success
            };
            // Payload matches the update notice and differs only in the endpoint.
            var result = await _api.PostDataAsync(Constants.AgentUninstallNotification, data);
            if (!result.Success)
            {
                throw new Exception(result.Message);
            }
            return result.Success;
        }

        /// <summary>
        /// Upload Agent Diagnostic Logs
        /// </summary>
        /// <param name="file">Logs file</param>
        /// <param name="contentType">Logs file content type</param>
        /// <param name="qpUniqueAgentId">The device unique Id</param>
        /// <returns>success</returns>
        public async Task<bool> UploadAgentLogsAsync(string file, string contentType, string qpUniqueAgentId)
        {
            _api.SetApiUri(_configuration.ApiUri);
            var data = new
            {
                qpUniqueAgentId = qpUniqueAgentId,
                agentId = _configuration.AgentId,
                password = _configuration.Password
            };
            // The file is posted together with the agent's identity and password from the stored
            // configuration.
            var result = await _api.PostFileAsync(Constants.AgentUploadLogFile, file, contentType, data);
            if (!result.Success)
            {
                throw new Exception(result.Message);
            }
            return result.Success;
        }

        /// <summary>
        /// Upload Snapshot File
        /// </summary>
        /// <param name="file">Snapshot file</param>
        /// <param name="contentType">Snapshot file content type</param>
        /// <param name="qpUniqueAgentId">The device unique Id</param>
        /// <returns>success</returns>
        public async Task<bool> UploadSnapshotFileAsync(string file, string contentType, string qpUniqueAgentId)
        {
            _api.SetApiUri(_configuration.ApiUri);
            var data = new
            {
                qpUniqueAgentId = qpUniqueAgentId,
                agentId = _configuration.AgentId,
                password = _configuration.Password
            };
            // Same flow as the log upload; only the endpoint differs.
            var result = await _api.PostFileAsync(Constants.AgentUploadSnapshotFile, file, contentType, data);
            if (!result.Success)
            {
                throw new Exception(result.Message);
            }
            return result.Success;
        }

        /// <summary>
        /// Validate the sha256sum of the new agent
        /// </summary>
        /// <param name="sha256Sum">The new agent zip sha256sum</param>
        /// <param name="qpUniqueAgentId">The device unique Id</param>
        public async Task<Sha256SumResponse> CheckSumNewestAgent(string sha256Sum, string qpUniqueAgentId)
        {
            var res = new Sha256SumResponse();
            _api.SetApiUri(_configuration.ApiUri);
            var data = new
            {
                qpUniqueAgentId = qpUniqueAgentId,
                agentId = _configuration.AgentId,
                password = _configuration.Password,
                sha256Sum = sha256Sum,
            };
            // Sends the checksum so the server can compare it with the expected value for the
            // newest agent.
            var result = await _api.PostDataAsync(Constants.AgentCheckSumFile, data);
            if (!result.Success)
            {
                throw new Exception(result.Message);
            }
            dynamic datas = result.Data;
            // The server's own success field is copied, so a completed call can still return a
            // failed checksum result.
            res.Success = datas.success;
            return res;
        }

        /// <summary>
        /// Unlike the methods above, the device id comes from the stored configuration, not from a
        /// parameter.
        /// </summary>
        public async Task<PasswordlessResponse> PasswordlessLoginRequest(string email, string requestID)
        {
            var res = new PasswordlessResponse();
            _api.SetApiUri(_configuration.ApiUri);
            var data = new
            {
                qpUniqueAgentId = _configuration.qpUniqueAgentId,
                password = _configuration.Password,
                agentId = _configuration.AgentId,
                requestID = requestID,
                email = email
            };
            var result = await _api.PostDataAsync(Constants.PasswordlessAgentRequest, data);
            if (result.Success)
            {
                dynamic datas = result.Data;

                if (datas.status != null)
                {
                    // The status string is parsed by name into RequestStatus and kept as its int
                    // value; a string that is neither a member name nor a number makes Enum.Parse
                    // throw.
                    string parseStatus = (string)datas.status;
                    res.Status = (int)Enum.Parse(typeof(RequestStatus), parseStatus);
                }
                // Each optional field is copied only when present, leaving the default in the
                // response otherwise.
                if (datas.reason != null)
                {
                    res.RejectReason = datas.reason;
                }
                if (datas.numberChallenge != null)
                {
                    res.NumberChallenge = datas.numberChallenge;
                }
                if (datas.secondsRemaining != null)
                {
                    res.RemainingSeconds = datas.secondsRemaining;
                }
                if (datas.requestID != null)
                {
                    res.RequestID = datas.requestID;
                }
            }
            else
            {
                throw new Exception(result.Message);
            }
            return res;
        }

        public async Task<EndUserElevationResponse> EndUserElevationRequest(EndUserElevationRequest endUserElevationRequest)
        {
            var res = new EndUserElevationResponse();
            _api.SetApiUri(_configuration.ApiUri);
            // Credentials are written onto the caller's request object itself, so the caller sees
            // these values after the call.
            endUserElevationRequest.QpUniqueAgentId = _configuration.qpUniqueAgentId;
            endUserElevationRequest.Password = _configuration.Password;
            endUserElevationRequest.AgentId = _configuration.AgentId.ToString();
            var result = await _api.PostAsync(Constants.EndUserElevationRequest, endUserElevationRequest);
            if (result.Success)
            {
                dynamic datas = result.Data;
                // A successful call with no data returns a response with only default values and
                // no Message.
                if (datas != null)
                {
                    // Message is set to an empty string so a response built from data never
                    // carries a null Message.
                    res.Message = "";
                    if (datas.status != null)
                    {
                        string parseStatus = (string)datas.status;
                        // Parsed by name into EndUserElevationStatus; an unknown status string
                        // throws from Enum.Parse.
                        res.Status = (int)Enum.Parse(typeof(EndUserElevationStatus), parseStatus);
                    }
                    if (datas.requestId != null)
                    {
                        res.RequestId = datas.requestId;
                    }
                    if (datas.reason != null)
                    {
                        res.RejectReason = datas.reason;
                    }
                }
            }
            else
            {
                throw new Exception(result.Message);
            }
            return res;
        }

        public async Task<EndUserElevationResponse> EndUserElevationRequestComplete(EndUserElevationRequestComplete endUserElevationRequestComplete)
        {
            var res = new EndUserElevationResponse();
            _api.SetApiUri(_configuration.ApiUri);
            // As with the elevation request, the passed-in object is filled with the stored
            // credentials before posting.
            endUserElevationRequestComplete.QpUniqueAgentId = _configuration.qpUniqueAgentId;
            endUserElevationRequestComplete.Password = _configuration.Password;
            endUserElevationRequestComplete.AgentId = _configuration.AgentId.ToString();
            // The completion response is mapped exactly like the elevation request response.
            var result = await _api.PostAsync(Constants.EndUserElevationRequestComplete, endUserElevationRequestComplete);
            if (result.Success)
            {
                dynamic datas = result.Data;
                if (datas != null)
                {
                    res.Message = "";
                    if (datas.status != null)
                    {
                        string parseStatus = (string)datas.status;
                        res.Status = (int)Enum.Parse(typeof(EndUserElevationStatus), parseStatus);
                    }
                    if (datas.requestId != null)
                    {
                        res.RequestId = datas.requestId;
                    }
                    if (datas.reason != null)
                    {
                        res.RejectReason = datas.reason;
                    }
                }
            }
            else
            {
                throw new Exception(result.Message);
            }
            return res;
        }

        #region IDisposable Support
        /// <summary>
        /// Set on the first Dispose call so that later calls do nothing.
        /// </summary>
        bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Only records that disposal happened; neither the consumer API nor the configuration is
        /// touched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        /// <summary>
        /// Calls Dispose(true) and does not call GC.SuppressFinalize, since the class declares no
        /// finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
