using Core.Constants;
using Core.EventLogger;
using Core.SocketClient.Enums;
using Core.SocketClient.Models;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Core.SocketClient
{
    /// <summary>
    /// Local server for the password filter on a domain controller.
    /// Wire format: the filter connects to 127.0.0.1:<see cref="PasswordFilterPort"/>, sends one
    /// UTF-8 JSON object <c>{"Username":"sAMAccountName","Password":"new password"}</c> and closes
    /// its side of the connection; nothing is answered. A message that is not such an object, or
    /// has an empty Username or no Password, is ignored.
    /// </summary>
    public class SocketServer : ISocketServer
    {
        public const int PasswordFilterPort = 51985;
        private const int MaxMessageLength = 64 * 1024;
        private const int ReceiveTimeoutMilliseconds = 10000;

        private IEventLogger _eventLogger;
        private Func<PFMessage, Task> _sendPFMessage;
        private Socket _listener;
        private readonly ManualResetEvent _accepted = new ManualResetEvent(false);
        private volatile bool _stopping;

        public void Init(SocketServerParams socketServerParams)
        {
            _eventLogger = socketServerParams.EventLogger;
        }

        public void SetMessageCallback(Func<PFMessage, Task> sendPFMessage)
        {
            _sendPFMessage = sendPFMessage;
        }

        public void BeginListening()
        {
            try
            {
                _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _listener.Bind(new IPEndPoint(IPAddress.Loopback, PasswordFilterPort));
                _listener.Listen(100);
                new Thread(Listen) { Name = SocketServerConstants.SockerServerWorker, IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                Log(string.Format(SocketServerConstants.SocketServerBeginListeningError, ex.Message), EventLogEntryType.Error, ErrorCode.SocketConnection);
            }
        }

        private void Listen()
        {
            while (!_stopping)
            {
                _accepted.Reset();
                Log(string.Format(SocketServerConstants.SocketServerWaitingConnection, _listener.LocalEndPoint, Thread.CurrentThread.Name), EventLogEntryType.Information, ErrorCode.SocketConnection);
                try
                {
                    _listener.BeginAccept(AcceptCallback, null);
                }
                catch (Exception ex)
                {
                    if (!_stopping)
                    {
                        Log(string.Format(SocketServerConstants.SocketServerConnectionError, ex.Message), EventLogEntryType.Error, ErrorCode.SocketConnection);
                    }
                    return;
                }
                _accepted.WaitOne();
            }
        }

        private void AcceptCallback(IAsyncResult result)
        {
            Socket handler;
            try
            {
                handler = _listener.EndAccept(result);
            }
            catch (Exception ex)
            {
                if (!_stopping)
                {
                    Log(string.Format(SocketServerConstants.SocketServerAcceptCallbackError, ex.Message), EventLogEntryType.Error, ErrorCode.SocketConnection);
                }
                return;
            }
            finally
            {
                // The worker waits for the next connection while this one is read.
                _accepted.Set();
            }

            try
            {
                string message;
                using (var stream = new NetworkStream(handler, true) { ReadTimeout = ReceiveTimeoutMilliseconds })
                using (var buffer = new MemoryStream())
                {
                    var chunk = new byte[4096];
                    int read;
                    while (buffer.Length <= MaxMessageLength && (read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        buffer.Write(chunk, 0, read);
                    }
                    message = buffer.Length <= MaxMessageLength ? Encoding.UTF8.GetString(buffer.ToArray()) : null;
                }
                ProcessMessage(message).Wait();
            }
            catch (Exception ex)
            {
                Log(string.Format(SocketServerConstants.SocketServerProcessingMessageError, ex.Message), EventLogEntryType.Error, ErrorCode.SocketFunction);
            }
        }

        private async Task ProcessMessage(string message)
        {
            Log(SocketServerConstants.SocketServerProcessingMessage, EventLogEntryType.Information, ErrorCode.SocketIn);
            PFMessage pfMessage = null;
            try
            {
                pfMessage = JsonConvert.DeserializeObject<PFMessage>(message ?? string.Empty);
            }
            catch (JsonException)
            {
            }
            if (pfMessage == null || string.IsNullOrEmpty(pfMessage.Username) || pfMessage.Password == null || _sendPFMessage == null)
            {
                Log(SocketServerConstants.SocketServerDiscardMessage, EventLogEntryType.Warning, ErrorCode.SocketIn);
                return;
            }
            await _sendPFMessage(pfMessage);
        }

        private void Log(string message, EventLogEntryType entryType, ErrorCode code)
        {
            _eventLogger?.Log(message, entryType, (int)code);
        }

        public void Dispose()
        {
            if (_stopping)
            {
                return;
            }
            _stopping = true;
            Log(SocketServerConstants.SocketServerShutdown, EventLogEntryType.Information, ErrorCode.SocketConnection);
            _listener?.Close();
            _accepted.Set();
        }
    }
}
