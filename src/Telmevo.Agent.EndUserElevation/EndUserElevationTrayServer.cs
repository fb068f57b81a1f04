/*
 * Runs the named-pipe server that per-user tray clients connect to, and records each connection's
 * Windows SID so that elevation status updates reach the right user. The base server's connect and
 * disconnect events keep the pipe-to-SID map current, and a newly connected user is sent their
 * current request state. Incoming "CompleteRequest" commands are credited to the SID of the pipe
 * they arrived on, not to anything in the payload. The outbound notification methods build
 * anonymous payloads with an UpdateRequest command and a status, then send each one to the pipe
 * matching the target SID.
 */
using System;
using Core.EventLogger.Enums;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Telmevo.Agent.FenvoDex.Models;

public class EndUserElevationTrayServer : EndUserElevationServer
{
    protected override string PipeName => "EndUserElevationTray";

    protected override PipeSecurity GetPipeSecurity()
    {
        // Get the current user's SID
        var currentUserSid = WindowsIdentity.GetCurrent().Owner;

        // The first rule covers the owner SID of this process's token. The world rule lets tray
        // clients running under other accounts open the pipe.
        var pipeSecurity = new PipeSecurity();

        // Allow the current user (service) full control
        pipeSecurity.AddAccessRule(new PipeAccessRule(currentUserSid, PipeAccessRights.FullControl, AccessControlType.Allow));

        // Allow everyone to read and write to the pipe
        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

        return pipeSecurity;
    }

    /// <summary>
    /// Maps each open pipe to its client's SID. The SID may be null when it could not be read.
    /// Every access locks this dictionary, because the connect, disconnect, command and send paths
    /// can run concurrently.
    /// </summary>
    private readonly Dictionary<NamedPipeServerStream, SecurityIdentifier> _connectedClientsWithSids = new Dictionary<NamedPipeServerStream, SecurityIdentifier>();

    public EndUserElevationTrayServer()
    {
        // Adds to the base class's command table, so a "CompleteRequest" message from a tray is
        // routed to HandleCompleteRequestAsync.
        _commandHandlers.Add("CompleteRequest", HandleCompleteRequestAsync);

        // Event subscription
        ClientConnected += OnClientConnected;
        ClientDisconnected += OnClientDisconnected;
    }

    public Task SendCommandToTrayClient(string userSID, object commandData)
    {
        NamedPipeServerStream targetClient = null;
        lock (_connectedClientsWithSids)
        {
            // When nothing matches, FirstOrDefault returns a default pair whose Key is null. If
            // several pipes share one SID, only the first in enumeration order receives the
            // command.
            targetClient = _connectedClientsWithSids.FirstOrDefault(x => x.Value?.Value == userSID).Key;
        }
        // A user with no connected tray is logged and reported as finished, with no exception, so
        // callers' awaits still complete.
        if (targetClient == null)
        {
            this._eventLogger.Log($"Failed to send command to tray client with SID {userSID}. Client not found.", EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_CLIENT_NOT_FOUND);
            return Task.CompletedTask;
        }

        return SendCommandToClientAsync(targetClient, commandData);
    }

    public Task SendCommandToAllTrayClients(object commandData)
    {
        var tasks = new List<Task>();
        // The sends are started while the lock is held but awaited outside it, so a slow client
        // cannot block connects or disconnects.
        lock (_connectedClientsWithSids)
        {
            foreach (var clientPipe in _connectedClientsWithSids.Keys)
            {
                tasks.Add(SendCommandToClientAsync(clientPipe, commandData));
            }
        }

        return Task.WhenAll(tasks);
    }

    private void OnClientConnected(NamedPipeServerStream pipeServer)
    {
        var sid = pipeServer.GetClientSid();
        lock (_connectedClientsWithSids)
        {
            // The indexer overwrites any earlier entry for the same pipe instead of throwing.
            _connectedClientsWithSids[pipeServer] = sid;
        }
        // A null SID becomes "unknown". That string is logged and is also passed to the status
        // refresh below, which is not awaited.
        var sidString = sid?.Value ?? "unknown";
        this._eventLogger.Log($"Client connected to EndUserElevationTrayServer. SID: {sidString}", EventLogEntryType.Information, (int)LoggerCodes.ENDUSERELEVATION_CLIENT_REGISTERED);

        // When a client connects, send the latest request information
        EndUserElevation.UpdateRequestStatusAsync(sidString);
    }

    private void OnClientDisconnected(NamedPipeServerStream pipeServer)
    {
        SecurityIdentifier sid = null;
        lock (_connectedClientsWithSids)
        {
            // For a pipe that was never registered, sid stays null and the log shows "unknown".
            if (_connectedClientsWithSids.TryGetValue(pipeServer, out sid))
            {
                _connectedClientsWithSids.Remove(pipeServer);
            }
        }
        var sidString = sid?.Value ?? "unknown";
        this._eventLogger.Log($"Client with SID {sidString} disconnected from EndUserElevationTrayServer", EventLogEntryType.Information, (int)LoggerCodes.ENDUSERELEVATION_CLIENT_UNREGISTERED);
    }

    private async Task<bool> HandleCompleteRequestAsync(object request, NamedPipeServerStream pipeServer)
    {
        SecurityIdentifier sid;
        lock (_connectedClientsWithSids)
        {
            // The request object is ignored. The user's identity comes only from the pipe's
            // recorded SID, and the bool from CompleteRequestAsync is returned to the base
            // dispatcher.
            _connectedClientsWithSids.TryGetValue(pipeServer, out sid);
        }
        var sidString = sid?.Value ?? "unknown";
        return await EndUserElevation.CompleteRequestAsync(sidString);
    }

    // These methods just forward the notification to the connected tray client
    internal Task ApproveRequest(string userSID, string activationLink, int duration)
    {
        // The lower-case keys are the ones the tray client reads (command, status, link, and
        // duration in the unit its dialog reads: minutes when approved, seconds when started).
        // Sid and Type are extra.
        var notificationData = new
        {
            command = (int)EndUserElevationCommands.UpdateRequest,
            status = (int)EndUserElevationStatus.AWAITING_ACTIVATION,
            Sid = userSID,
            link = activationLink,
            duration = duration,
            Type = (int)EndUserElevationCommandType.ApproveRequest,
        };

        return SendCommandToTrayClient(userSID, notificationData);
    }

    internal Task DenyRequest(string userSID)
    {
        // Carries no link or duration, only the DENIED status.
        var notificationData = new
        {
            command = (int)EndUserElevationCommands.UpdateRequest,
            status = (int)EndUserElevationStatus.DENIED,
            Sid = userSID,
            Type = (int)EndUserElevationCommandType.DenyRequest
        };

        return SendCommandToTrayClient(userSID, notificationData);
    }

    internal Task ActivateRequest(string userSID, int durationSeconds)
    {
        // Carries no link, because activation has already happened.
        var notificationData = new
        {
            command = (int)EndUserElevationCommands.UpdateRequest,
            status = (int)EndUserElevationStatus.ACTIVATED,
            Sid = userSID,
            duration = durationSeconds,
            Type = (int)EndUserElevationCommandType.ActivateRequest,
        };

        return SendCommandToTrayClient(userSID, notificationData);
    }

    internal Task CompleteRequest(string userSID)
    {
        // The tray client shows a finished request as EXPIRED.
        var notificationData = new
        {
            command = (int)EndUserElevationCommands.UpdateRequest,
            status = (int)EndUserElevationStatus.EXPIRED,
            Sid = userSID,
            Type = (int)EndUserElevationCommandType.CompleteRequest
        };

        // As with the other notifications, nothing is sent if this user has no connected tray, and
        // only an error is logged.
        return SendCommandToTrayClient(userSID, notificationData);
    }
}
