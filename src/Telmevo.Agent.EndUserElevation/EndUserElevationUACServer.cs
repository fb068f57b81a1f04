/*
 * Serves elevation requests over a named pipe whose access list allows only the current process
 * owner and LocalSystem. The constructor registers the "RequestElevation" handler and logs each
 * client connect and disconnect. The handler turns the request into a typed model and passes it to
 * EndUserElevation.ProcessRequest. It then takes the accept path for a PENDING result and the
 * reject path for anything else. Both paths send the same response to the pipe client first and
 * then to the tray client.
 */
using System;
using System.IO.Pipes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Telmevo.Agent.EndUserElevation;
using Telmevo.Agent.FenvoDex.Models;
using Core.EventLogger;
using Core.EventLogger.Enums;

public class EndUserElevationUACServer : EndUserElevationServer
{
    protected override string PipeName => "EndUserElevationUAC";

    /// <summary>
    /// Only two allow entries are added: full control for the owner of the current process token
    /// and for LocalSystem.
    /// </summary>
    protected override PipeSecurity GetPipeSecurity()
    {
        // Creator owner is agent user account
        SecurityIdentifier identity = WindowsIdentity.GetCurrent().Owner;

        // Service Account
        SecurityIdentifier systemid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        PipeSecurity security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(identity, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(systemid, PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    public EndUserElevationUACServer()
    {
        // Stores the handler in the inherited handler table under the key "RequestElevation".
        _commandHandlers.Add("RequestElevation", HandleRequestElevationCommandAsync);

        ClientConnected += OnClientConnected;
        ClientDisconnected += OnClientDisconnected;
    }


    private void OnClientConnected(NamedPipeServerStream pipeServer)
    {
        _eventLogger.Log("Client connected to EndUserElevationUACServer", System.Diagnostics.EventLogEntryType.Information, (int)LoggerCodes.ENDUSERELEVATION_CLIENT_REGISTERED);
    }

    private void OnClientDisconnected(NamedPipeServerStream pipeServer)
    {
        _eventLogger.Log("Client disconnected from EndUserElevationUACServer", System.Diagnostics.EventLogEntryType.Information, (int)LoggerCodes.ENDUSERELEVATION_CLIENT_UNREGISTERED);
    }

    private async Task HandleRequestElevationCommandAsync(dynamic request, NamedPipeServerStream pipeServer)
    {
        try
        {
            // The dynamic request is turned back into JSON text with ToString and then
            // deserialized into the typed model.
            CredentialProviderRequest credentialProviderRequest = JsonConvert.DeserializeObject<CredentialProviderRequest>(request.ToString());
            EndUserElevationResponse endUserElevationResponse = await EndUserElevation.ProcessRequest(credentialProviderRequest);

            // A null result ends the call without replying, so the pipe client gets no response.
            if (endUserElevationResponse == null)
                return;

            // Only PENDING counts as accepted; any other status goes to the reject path, which
            // replaces Status.
            if (endUserElevationResponse.Status == (int)EndUserElevationStatus.PENDING)
            {
                await AcceptRequestAsync(pipeServer, credentialProviderRequest.AccountId, endUserElevationResponse);
            }
            else
            {
                await RejectRequestAsync(pipeServer, credentialProviderRequest.AccountId, endUserElevationResponse);
            }
        }
        catch (Exception e)
        {
            // Failures are only logged; nothing is written back to the pipe client.
            _eventLogger.Log("Failed to process RequestElevation command: " + e.Message, System.Diagnostics.EventLogEntryType.Error, (int)LoggerCodes.ENDUSERELEVATION_COMMAND_FAILED);
        }
    }

    public async Task AcceptRequestAsync(NamedPipeServerStream pipeServer, string userSID, EndUserElevationResponse endUserElevationResponse)
    {
        endUserElevationResponse.Command = (int)EndUserElevationCommands.UpdateRequest;
        // The request's AccountId is stored as UserSid here; the reject path leaves UserSid
        // unchanged.
        endUserElevationResponse.UserSid = userSID;
        await SendCommandToClientAsync(pipeServer, endUserElevationResponse);
        await EndUserElevation.SendCommandToTrayClient(userSID, endUserElevationResponse);
    }

    public async Task RejectRequestAsync(NamedPipeServerStream pipeServer, string userSID, EndUserElevationResponse endUserElevationResponse)
    {
        int status;
        // For example, "ACCOUNT_NOT_FOUND" maps to ACCOUNT_NOT_FOUND, while a null or unknown
        // reason falls to the default branch and becomes IS_ERROR.
        switch (endUserElevationResponse.RejectReason)
        {
            case "REQUEST_ALREADY_ACTIVE":
                status = (int)EndUserElevationStatus.REQUEST_ALREADY_ACTIVE;
                break;
            case "ACCOUNT_NOT_FOUND":
                status = (int)EndUserElevationStatus.ACCOUNT_NOT_FOUND;
                break;
            default:
                status = (int)EndUserElevationStatus.IS_ERROR;
                break;
        }

        endUserElevationResponse.Status = status;
        endUserElevationResponse.Command = (int)EndUserElevationCommands.UpdateRequest;

        await SendCommandToClientAsync(pipeServer, endUserElevationResponse);
        await EndUserElevation.SendCommandToTrayClient(userSID, endUserElevationResponse);
    }
}
