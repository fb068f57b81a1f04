using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Core.Configuration;
using Core.Constants;
using Core.EventLogger;
using Core.SocketClient.Enums;
using Core.SocketClient.Extensions;
using Core.SocketClient.Models;
using Newtonsoft.Json.Linq;
using SocketIOClient;

namespace Core.SocketClient
{
    /// <summary>
    /// Socket.IO client to the messaging server: authenticates the agent, answers COMMAND events
    /// through their acknowledgement and sends AGENTNOTIFICATION messages, waiting for theirs.
    /// </summary>
    public class SocketClient : ICommandService
    {
        /// <summary>
        /// How long a sent notification waits for the server's acknowledgement.
        /// </summary>
        private const int AckTimeout = 30000;

        private SocketIO _client;
        private SocketParams _socketParams;
        private IConfiguration _configuration;
        private IEventLogger _eventLogger;
        private string _appVersion;
        private bool _authenticated;

        private Func<JObject, Task<SocketClientCallback>> _onMessageReceived;
        private Func<Exception, Task> _onMessageError;
        private Action<string> _onDisconnected;
        private Func<Task> _onConnected;
        private Func<Task> _onConnectionError;
        private Func<Exception, Task> _onError;

        public bool IsConnected => _client != null && _client.Connected && _authenticated;

        public bool Init(SocketParams socketParams)
        {
            _socketParams = socketParams;
            _configuration = socketParams?.Configuration;
            _eventLogger = socketParams?.EventLogger;
            if (_configuration == null || _eventLogger == null || string.IsNullOrEmpty(_configuration.MessagingUri))
                return false;

            var options = new SocketIOOptions
            {
                EIO = 4,
                Reconnection = true,
                ReconnectionDelay = _configuration.MinReconnectionDelay ?? _configuration.MessagingWaitToReconnect,
                ReconnectionDelayMax = _configuration.MaxReconnectionDelay ?? _configuration.MessagingWaitToReconnect,
                ReconnectionAttempts = _configuration.MaxReconnectionAttempts ?? int.MaxValue
            };
            _client = new SocketIO(_configuration.MessagingUri, options) { JsonSerializer = new NewtonsoftJsonSerializer() };

            _client.On(Channels.Handshake.GetName(), response => _ = Login());
            _client.On(Channels.HandshakeResponse.GetName(), response => _ = OnHandshakeResponse(response.GetValue<JObject>(0)));
            _client.On(Channels.Ping.GetName(), response => _ = response.CallbackAsync(true));
            _client.On(RPCEvents.Command.GetName(), response => _ = OnCommand(response));
            _client.On(RPCEvents.StopReconnection.GetName(), response => _client.Options.Reconnection = false);
            _client.OnDisconnected += (sender, reason) =>
            {
                _authenticated = false;
                Log(SocketClientConstants.SocketServerDisconnected, EventLogEntryType.Warning, ErrorCode.SocketConnection);
                _onDisconnected?.Invoke(reason);
            };
            _client.OnError += (sender, error) =>
            {
                Log(error, EventLogEntryType.Error, ErrorCode.SocketConnection);
                _onError?.Invoke(new Exception(error));
            };
            _client.OnReconnectError += (sender, ex) =>
            {
                Log(string.Format(SocketClientConstants.SocketServerConnectionFailed, $"Attempt {_client.Attempts}:", ex.Message), EventLogEntryType.Warning, ErrorCode.SocketConnection);
                _onConnectionError?.Invoke();
            };
            _client.OnReconnectFailed += (sender, e) =>
                Log(string.Format(SocketClientConstants.SocketServerUnableToConnect, _client.Attempts), EventLogEntryType.Error, ErrorCode.SocketConnection);
            return true;
        }

        public bool SetAppVersion(string appVersion)
        {
            _appVersion = appVersion;
            return true;
        }

        public void OpenPubsub()
        {
            _client.Options.Reconnection = true;
            _ = _client.ConnectAsync().ContinueWith(task =>
                Log(string.Format(SocketClientConstants.SocketServerConnectionFailed, string.Empty, task.Exception.GetBaseException().Message), EventLogEntryType.Error, ErrorCode.SocketConnection),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public void OnMessageReceived(Func<JObject, Task<SocketClientCallback>> onMessageReceivedFunctionAsync) => _onMessageReceived = onMessageReceivedFunctionAsync;
        public void OnMessageError(Func<Exception, Task> onMessageErrorFunctionAsync) => _onMessageError = onMessageErrorFunctionAsync;
        public void OnDisconnected(Action<string> onDisconnectedActionAsync) => _onDisconnected = onDisconnectedActionAsync;
        public void OnConnected(Func<Task> onConnectedFunctionAsync) => _onConnected = onConnectedFunctionAsync;
        public void OnConnectionErrorAsync(Func<Task> onConnectErrorFunctionAsync) => _onConnectionError = onConnectErrorFunctionAsync;
        public void OnError(Func<Exception, Task> onErrorFunctionAsync) => _onError = onErrorFunctionAsync;

        public async Task SendMessage(bool isDelayed, object command, Func<bool, Task> ack)
        {
            bool delivered = false;
            try
            {
                if (IsConnected)
                {
                    Log(string.Format(SocketClientConstants.SocketServerOutgoingMessage, JObject.FromObject(command).GetValue("command", StringComparison.OrdinalIgnoreCase)), EventLogEntryType.Information, ErrorCode.SocketOut);
                    var acknowledged = new TaskCompletionSource<bool>();
                    await _client.EmitAsync(RPCEvents.AgentNotification.GetName(), response => acknowledged.TrySetResult(response.Count > 0 && response.GetValue<bool>(0)), command);
                    delivered = await Task.WhenAny(acknowledged.Task, Task.Delay(AckTimeout)) == acknowledged.Task && acknowledged.Task.Result;
                }
            }
            catch (Exception ex)
            {
                Log(string.Format(SocketClientConstants.SocketServerSendMessageError, ex.Message), EventLogEntryType.Error, ErrorCode.SocketOut);
            }
            await ack(delivered);
        }

        public void Close()
        {
            if (_client == null)
                return;
            _client.Options.Reconnection = false;
            _client.DisconnectAsync().Wait();
        }

        public void Dispose()
        {
            Close();
            _client?.Dispose();
            _client = null;
        }

        private async Task Login()
        {
            Log(SocketClientConstants.SocketServerWaitingForAuth, EventLogEntryType.Information, ErrorCode.SocketConnected);
            try
            {
                var domainService = _socketParams.DomainService;
                await _client.EmitAsync(Channels.Login.GetName(), new
                {
                    agentId = _configuration.AgentId,
                    password = _configuration.Password,
                    qpUniqueAgentId = _configuration.QpUniqueAgentId,
                    version = _appVersion,
                    serverName = _configuration.ServerName,
                    windowsVersion = _configuration.WindowsVersion,
                    role = _configuration.AgentRole,
                    isDomainController = domainService?.IsDomainController(),
                    isConnectedToDomain = domainService?.IsConnectedToDomain(),
                    adConnectRunning = domainService?.ADConnectRunning,
                    userSession = _socketParams.LocalAccountService?.GetUserSession(),
                    isPasswordlessEnabled = _socketParams.PasswordlessConfiguration?.IsPasswordlessEnabled(),
                    isEndUserElevationEnabled = _socketParams.EndUserElevationConfiguration?.IsEndUserElevationEnabled()
                });
            }
            catch (Exception ex)
            {
                Log(string.Format(SocketClientConstants.SocketServerConnectionFailed, Channels.Login.GetName(), ex.Message), EventLogEntryType.Error, ErrorCode.SocketConnection);
            }
        }

        private async Task OnHandshakeResponse(JObject response)
        {
            if (response?.Value<bool>("success") != true)
            {
                Log(string.Format(SocketClientConstants.SocketServerConnectionFailed, Channels.HandshakeResponse.GetName(), response?.Value<string>("message")), EventLogEntryType.Error, ErrorCode.SocketConnection);
                return;
            }
            _authenticated = true;
            if (_onConnected != null)
                await _onConnected();
        }

        private async Task OnCommand(SocketIOResponse response)
        {
            SocketClientCallback callback;
            try
            {
                JObject data = response.GetValue<JObject>(0);
                Log(string.Format(SocketClientConstants.SocketServerIncomingMessage, data["command"]), EventLogEntryType.Information, ErrorCode.SocketIn);
                callback = await _onMessageReceived(data);
            }
            catch (Exception ex)
            {
                Log(string.Format(SocketClientConstants.SocketServerReceivedCommandError, ex.Message), EventLogEntryType.Error, ErrorCode.SocketFunction);
                if (_onMessageError != null)
                    await _onMessageError(ex);
                callback = new SocketClientCallback
                {
                    Status = StatusType.Error,
                    Payload = new ResponsePayload { Status = StatusType.Error, Message = ex.Message }
                };
            }
            await response.CallbackAsync(callback);
        }

        private void Log(string message, EventLogEntryType entryType, ErrorCode code)
        {
            _eventLogger.Log(message, entryType, (int)code);
        }
    }
}
