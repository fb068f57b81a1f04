/*
 * A named-pipe server base class that accepts any number of clients and dispatches
 * newline-delimited JSON messages to handlers chosen by their "command" field. Start stores the
 * logger and runs WaitForConnection, which creates one waiting pipe instance. Its callback records
 * the connected instance, raises ClientConnected, gives the instance to HandleRequestAsync on its
 * own task, and creates the next waiting instance. HandleRequestAsync reads lines until the client
 * disconnects or cancellation is requested, then removes, announces and disposes the instance.
 * Subclasses supply the pipe name, its security and the handlers; Dispose cancels, closes the
 * waiting instance and disposes every tracked client.
 */
using Core.EventLogger;
using Core.EventLogger.Enums;
using Newtonsoft.Json;
using Telmevo.Agent.EndUserElevation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public abstract class EndUserElevationServer : IDisposable
{
    protected IEventLogger _eventLogger;
    private const int BufferSize = 1024;
    private Task _serverTask;
    private NamedPipeServerStream _waitingServer;
    private bool disposedValue;

    protected abstract string PipeName { get; }

    /// <summary>
    /// Subclasses fill this table. Keys are matched against data.command.ToString() with the
    /// default case-sensitive comparer. A handler gets the parsed message and the client's pipe, so
    /// it can answer through SendCommandToClientAsync.
    /// </summary>
    protected readonly Dictionary<string, Func<dynamic, NamedPipeServerStream, Task>> _commandHandlers;

    protected EndUserElevationServer()
    {
        _commandHandlers = new Dictionary<string, Func<dynamic, NamedPipeServerStream, Task>>();
    }

    public event Action<NamedPipeServerStream> ClientConnected;
    public event Action<NamedPipeServerStream> ClientDisconnected;

    /// <summary>
    /// Dispose cancels this source. The accept callback checks it before creating another waiting
    /// instance, and each request loop checks the token it was given.
    /// </summary>
    private CancellationTokenSource _cts = new CancellationTokenSource();


    /// <summary>
    /// Locked on itself, because the accept callback, the request tasks and Dispose can run on
    /// different threads.
    /// </summary>
    private readonly List<NamedPipeServerStream> _connectedClients = new List<NamedPipeServerStream>();

    protected abstract PipeSecurity GetPipeSecurity();

    public void Start(IEventLogger eventLogger)
    {
        _eventLogger = eventLogger;
        _cts = new System.Threading.CancellationTokenSource();
        // The task ends once BeginWaitForConnection returns, so waiting on it only waits for the
        // first instance to be created, not for any client.
        _serverTask = Task.Run(() => WaitForConnection(), _cts.Token);
    }

    private void WaitForConnection()
    {
        PipeSecurity pipeSecurity = GetPipeSecurity();
        var pipeServer = new NamedPipeServerStream(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            BufferSize,
            BufferSize,
            pipeSecurity
        );
        // Only one instance waits at a time; MaxAllowedServerInstances lets any number of already
        // connected clients stay open alongside it. Dispose closes the waiting one.
        _waitingServer = pipeServer;
        pipeServer.BeginWaitForConnection(WaitForConnectionCallback, pipeServer);
    }

    private void WaitForConnectionCallback(IAsyncResult ar)
    {
        var pipeServer = (NamedPipeServerStream)ar.AsyncState;
        try
        {
            pipeServer.EndWaitForConnection(ar);
        }
        catch (Exception)
        {
            // A client gone before the connection completed, or the instance closed by Dispose:
            // this instance is dropped and, unless the server is disposed, a new one waits.
            pipeServer.Dispose();
            if (!_cts.IsCancellationRequested) WaitForConnection();
            return;
        }

        lock (_connectedClients)
        {
            _connectedClients.Add(pipeServer);
        }

        ClientConnected?.Invoke(pipeServer);

        // Handle communication with the connected client in a separate task
        _ = Task.Run(() => HandleRequestAsync(pipeServer, _cts.Token));

        // Each accepted client consumes its instance, so a new one must be created or later
        // clients could not connect; a disposed server creates none.
        if (!_cts.IsCancellationRequested) WaitForConnection(); // Continue waiting for other clients
    }

    private async Task HandleRequestAsync(NamedPipeServerStream pipeServer, CancellationToken cancellationToken)
    {
        try
        {
            // leaveOpen is true so disposing the reader leaves the pipe open; the finally block
            // below disposes it.
            using var reader = new StreamReader(pipeServer, Encoding.UTF8, false, BufferSize, true);

            while (pipeServer.IsConnected && !cancellationToken.IsCancellationRequested)
            {
                // Returns null at end of stream; the next line then skips it and the loop
                // condition decides whether to read again.
                var line = await reader.ReadLineAsync();
                if (string.IsNullOrEmpty(line)) continue;

                // Parses without a type. A line that is not valid JSON throws, which ends this
                // client's session through the catch block.
                dynamic data = JsonConvert.DeserializeObject(line);
                if (data == null || data.command == null) continue;

                // For example, the line {"command":"ping"} looks up the key "ping".
                if (_commandHandlers.TryGetValue(data.command.ToString(), out Func<dynamic, NamedPipeServerStream, Task> handler))
                {
                    await handler(data, pipeServer);
                }
                else
                {
                    _eventLogger.Log($"Unknown command: {data.command}", EventLogEntryType.Warning, (int)LoggerCodes.ENDUSERELEVATION_CLIENT_UNKNOWN_COMMAND);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by a handler, ends this client's loop, and the
            // finally block still runs.
            _eventLogger.Log($"Error while handling request: {ex.Message}", EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_CLIENT_ERROR);
        }
        finally
        {
            lock (_connectedClients)
            {
                _connectedClients.Remove(pipeServer);
            }

            ClientDisconnected?.Invoke(pipeServer);
            pipeServer.Dispose();
        }
    }

    /// <summary>
    /// Writes one JSON line, matching the line framing the reader expects. UTF-8 without a
    /// byte-order mark keeps the peer's first line free of a leading BOM. A null payload sends
    /// nothing.
    /// </summary>
    public async Task SendCommandToClientAsync(NamedPipeServerStream pipeServer, object commandData)
    {
        if (commandData == null) return;

        var json = JsonConvert.SerializeObject(commandData);
        // A new writer on each call keeps no buffered data between calls, and leaveOpen keeps the
        // pipe usable afterwards.
        using (var writer = new StreamWriter(pipeServer, new UTF8Encoding(false), BufferSize, leaveOpen: true))
        {
            await writer.WriteLineAsync(json);
            await writer.FlushAsync();
        }
    }


    public IEndUserElevation EndUserElevation { get; set; }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                _cts?.Cancel();
                // Cancellation comes first, so connection callbacks that run after this point stop
                // creating new waiting instances.
                _serverTask?.Wait();
                _waitingServer?.Dispose();

                lock (_connectedClients)
                {
                    foreach (var client in _connectedClients)
                    {
                        client.Dispose();
                    }
                    _connectedClients.Clear();
                }
            }

            // Set even when disposing is false, so any later call does nothing.
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
