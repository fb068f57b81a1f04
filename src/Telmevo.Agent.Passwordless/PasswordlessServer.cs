/*
 * Runs a one-instance named pipe through which a local client asks for passwordless logins and
 * receives replies as newline-terminated JSON. Start launches a background loop that creates the
 * pipe, waits for a client and reads request lines. Each "RequestLogin" is passed to the
 * IPasswordless owner and answered with an accept or reject message. The Approve, Deny, Accept and
 * Reject methods build anonymous objects carrying an action code and send them through
 * UpdateRequest, which writes to whichever pipe _pipeServer currently holds. Dispose cancels the
 * shared token, waits up to ten seconds for the loop and then releases the pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Core.EventLogger;
using Core.EventLogger.Enums;
using Telmevo.Agent.FenvoDex.Models;

namespace Telmevo.Agent.Passwordless
{
    public class PasswordlessServer : IDisposable
    {
        private NamedPipeServerStream _pipeServer;
        private const string PipeName = "Passwordless";
        private const int BufferSize = 1024;
        /// <summary>
        /// This one token source is shared by Task.Run, WaitForConnectionAsync and the loop checks,
        /// and it is cancelled only in Dispose.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private IEventLogger _eventLogger;
        private Task _serverTask;

        /// <summary>
        /// Must be assigned before Start, because HandleRequest calls ProcessRequest on it for
        /// every login request.
        /// </summary>
        public IPasswordless Passwordless { get; set; }

        public void Start(IEventLogger eventLogger)
        {
            _eventLogger = eventLogger;

            // Because the token is also passed to Task.Run, a cancellation that comes before the
            // task is scheduled stops it from running at all.
            _serverTask = Task.Run(async () =>
                {
                    while (!_cts.IsCancellationRequested)
                    {
                        try
                        {
                            // Start the pipe server if it's not running
                            if (_pipeServer == null)
                            {
                                // If creation fails, StartPipeServer only logs and leaves
                                // _pipeServer null. The following await then throws, and the outer
                                // catch logs it, pauses five seconds and retries.
                                StartPipeServer();
                            }

                            try
                            {
                                // Wait for a client to connect
                                await _pipeServer.WaitForConnectionAsync(_cts.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                // Expected when cancellation occurs — break cleanly out of the loop
                                break;
                            }

                            // Handle connected client requests
                            while (_pipeServer.IsConnected && !_cts.IsCancellationRequested)
                            {
                                // Each call consumes one line, so a connected client can send
                                // several requests until it disconnects or the token is cancelled.
                                await HandleRequest(_pipeServer);
                            }

                            // Safely disconnect the client if still connected and not shutting down
                            if (_pipeServer != null && !_cts.IsCancellationRequested)
                            {
                                // Disconnect resets the same instance so it can wait for the next
                                // client without rebuilding the pipe and its security descriptor.
                                _pipeServer.Disconnect();
                            }
                        }
                        catch (Exception ex)
                        {
                            _eventLogger.Log($"Passwordless Error: {ex.Message}", EventLogEntryType.Error, (int)LoggerCodes.PASSWORDLESS_STARTPIPE_FAILED);
                            // After any error the pipe is dropped and nulled, so the next
                            // iteration creates a fresh one.
                            _pipeServer?.Dispose();
                            _pipeServer = null;

                            // Only add delay if the error was not due to a shutdown request
                            if (!_cts.IsCancellationRequested)
                            {
                                // The delay takes no token, so a Dispose during this pause waits
                                // it out, which fits inside Dispose's ten-second wait.
                                await Task.Delay(TimeSpan.FromSeconds(5));
                            }
                        }
                    }
                }
                , _cts.Token);
        }

        private void StartPipeServer()
        {
            try
            {
                // Create a PipeSecurity object with the required permissions
                var pipeSecurity = new PipeSecurity();

                // Add the current user's SID
                var currentUserSid = WindowsIdentity.GetCurrent().Owner;
                // The descriptor lists only the owner of the current process identity and
                // LocalSystem, and both get full control; no other account is granted rights by
                // it.
                pipeSecurity.AddAccessRule(new PipeAccessRule(currentUserSid, PipeAccessRights.FullControl, AccessControlType.Allow));

                // Add permissions for the SYSTEM account
                var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                pipeSecurity.AddAccessRule(new PipeAccessRule(systemSid, PipeAccessRights.FullControl, AccessControlType.Allow));

                // With a maximum of one server instance, only a single client can be served at a
                // time. The zero buffer sizes leave sizing to the system.
                _pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, pipeSecurity);
            }
            catch (Exception ex)
            {
                _eventLogger.Log($"Passwordless pipe could not be created: {ex.Message}", EventLogEntryType.Error, (int)LoggerCodes.PASSWORDLESS_STARTPIPE_FAILED);
            }
        }

        private async Task HandleRequest(NamedPipeServerStream pipeServer)
        {
            // leaveOpen keeps the pipe usable after this per-request reader is disposed. A new
            // reader is created on every call.
            using (var reader = new StreamReader(pipeServer, System.Text.Encoding.UTF8, false, BufferSize, leaveOpen: true))
            {
                var input = reader.ReadLine();
                // A null line means the client closed its end, so the caller's loop sees
                // IsConnected turn false.
                if (input == null) return;

                // The loose parse only peeks at "command". Any exception from parsing or the later
                // await goes up to Start's catch, which disposes the pipe and retries.
                dynamic data = JsonConvert.DeserializeObject(input);

                // Lines carrying any other command are read and dropped without a reply.
                if (data.command == "RequestLogin")
                {
                    var request = JsonConvert.DeserializeObject<CredentialProviderRequest>(input);
                    // A request without a RequestID gets no reply at all.
                    if (request.RequestID != null)
                    {
                        var result = await Passwordless.ProcessRequest(request.Email, request.RequestID);
                        if (result != null)
                        {
                            // Other statuses send nothing here; the final answer comes later
                            // through ApproveRequest or DenyRequest, called via the Passwordless
                            // owner.
                            if (result.Status == PwdlessStatus.Waiting)
                            {
                                // Send response back to client
                                AcceptRequest(result.RequestID, result.NumberChallenge, result.RemainingSeconds);
                            }
                            else if (result.Status == PwdlessStatus.Rejected)
                            {
                                RejectRequest(result.RequestID, result.RejectReason);
                            }
                        }
                        else
                        {
                            // "No response" matches no case in RejectRequest, so the client
                            // receives the default action code.
                            RejectRequest(request.RequestID, "No response");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serializes one message and writes it as a single line to the current pipe. It is called
        /// both from the loop and from outside through the Passwordless owner. A null commandData
        /// writes nothing.
        /// </summary>
        public void UpdateRequest(object commandData)
        {
            if (commandData == null) return;

            string json = JsonConvert.SerializeObject(commandData);

            // UTF8Encoding(false) writes no byte-order mark ahead of the JSON. leaveOpen keeps the
            // pipe alive after the writer is disposed.
            using (var writer = new StreamWriter(_pipeServer, new System.Text.UTF8Encoding(false), BufferSize, leaveOpen: true))
            {
                // The newline written by WriteLine is what lets the client split replies line by
                // line, matching how requests are read here.
                writer.WriteLine(json);
                writer.Flush();
            }
        }

        public void ApproveRequest(string requestId, string username, string password)
        {
            var response = new
            {
                requestId = requestId,
                action = 5, // Command_Passwordless_ApproveRequest
                username = username,
                password = password,
            };
            UpdateRequest(response);
        }

        public void DenyRequest(string requestId)
        {
            var response = new
            {
                requestId = requestId,
                action = 6, // Command_Passwordless_DeniedRequest
            };
            UpdateRequest(response);
        }

        public void AcceptRequest(string requestId, int numberChallenge, int secondsRemaining)
        {
            var response = new
            {
                requestId = requestId,
                action = 1, // Command_Passwordless_AcceptRequest
                numberChallenge = numberChallenge,
                secondsRemaining = secondsRemaining
            };
            UpdateRequest(response);
        }

        public void RejectRequest(string requestId, string reason)
        {
            int action;
            // Any reason not listed here, including null, falls to the default code.
            switch (reason)
            {
                case "NO_JIT_ACCESS":
                    action = 3; // Command_Passwordless_RejectRequest_NO_JIT_ACCESS
                    break;
                case "NO_PASSWORDLESS_ACCESS":
                    action = 9; // Command_Passwordless_RejectRequest_NO_PASSWORDLESS_ACCESS
                    break;
                case "INVALID_EMAIL":
                    action = 2; // Command_Passwordless_RejectRequest_INVALID_EMAIL
                    break;
                case "NUMBER_CHALLENGE_FAIL":
                    action = 8; // Command_Passwordless_RejectRequest_NUMBER_CHALLENGE_FAIL
                    break;
                case "NO_DEVICES":
                    action = 10; // Command_Passwordless_RejectRequest_NO_DEVICES
                    break;
                default:
                    action = 11; // Command_Passwordless_RejectReason_NO_ACCESS
                    break;
            }

            var response = new
            {
                requestId = requestId,
                action = action,
            };
            UpdateRequest(response);
        }

        #region IDisposable Support

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Signal cancellation to the server loop
                    _cts.Cancel();

                    // Wait for the server loop to stop gracefully
                    if (_serverTask != null && !_serverTask.IsCompleted)
                    {
                        var timeout = TimeSpan.FromSeconds(10);
                        // Wait blocks the disposing thread for up to ten seconds. On timeout it
                        // only logs a warning, and the pipe and token source are still disposed
                        // afterwards.
                        if (!_serverTask.Wait(timeout))
                        {
                            _eventLogger.Log("Passwordless did not shut down in time.", EventLogEntryType.Warning, 1530);
                        }
                    }

                    // Dispose unmanaged resources
                    _pipeServer?.Dispose();
                    _cts.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
