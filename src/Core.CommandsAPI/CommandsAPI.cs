/*
 * Receives JSON commands from the socket client, rejects any whose params guid differs from this
 * agent's id, and dispatches the rest by command name to handlers for directory accounts, local
 * accounts, domain policy, agent tasks, profiling, log upload, credential checks, passwordless
 * sign-in and end-user elevation. Init copies every dependency from CommandParams into fields and
 * registers OnHandleCommand, so commands are routed here only after Init has run. All handlers
 * share those fields and one CommandUtils instance, read arguments from the command's "params"
 * object, and write Windows event log entries. Each handler builds and returns its own
 * SocketClientCallback with a top-level Status and a ResponsePayload. Handlers that wrap their
 * work in try blocks turn exceptions into error payloads, most also reporting to Sentry, while the
 * handlers without a try block let exceptions leave OnHandleCommand.
 */
using Core.ADService;
using Core.ADService.Models;
using Core.CommandsAPI.Enums;
using Core.CommandsAPI.Models;
using Core.CommandsAPI.Utils;
using Core.Configuration;
using Core.Constants;
using Core.DomainService.Interfaces;
using Core.DomainService.Models;
using Core.EventLogger;
using Core.LocalAccountService;
using Core.MessagingQueue;
using Core.Profiling;
using Core.SocketClient;
using Core.SocketClient.Enums;
using Core.SocketClient.Models;
using Core.TaskHelper.Interfaces;
using Core.User.Common;
using Core.User.Common.Models;
using Core.User.Common.Utils;
using Core.WCFServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sentry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Core.ADConnectHelper;
using Telmevo.Agent.FenvoDex;
using TelmeVo.Agent.UploadFiles;
using Telmevo.Agent.Passwordless;
using Telmevo.Agent.EndUserElevation;

namespace Core.CommandsAPI
{
    /// <summary>
    /// Per-command state is never kept in fields: each handler creates a fresh
    /// SocketClientCallback, and the fields below are assigned only in Init.
    /// </summary>
    public class CommandsAPI : ICommandsAPI
    {
        private const string justInTimeLogTitle = "Just-In-Time Account";
        /// <summary>
        /// Assigned only in Init, where OnHandleCommand is registered on it as the message
        /// callback; no handler calls it afterwards.
        /// </summary>
        ICommandService _socketClient;
        /// <summary>
        /// Parses every params value read in this class (single strings, string lists, ints,
        /// booleans and key presence checks), and this one instance is shared by all handlers.
        /// </summary>
        CommandUtils _commandUtils;
        /// <summary>
        /// Directory operations behind most handlers: user and group queries, password changes,
        /// enabling and disabling, unlocking, JIT creation and deletion, replication and computer
        /// locking. Init returns false when it is null.
        /// </summary>
        IADService _adService;
        IEventLogger _eventLogger;
        /// <summary>
        /// Reads and updates the domain password policy. Only GetPasswordPolicies and
        /// UpdatePasswordPolicies use it, and Init does not check it for null.
        /// </summary>
        IDomainService _domainService;
        /// <summary>
        /// Local-account counterpart of the directory service. Init returns false when it is null,
        /// and the local handlers call it without their own null check.
        /// </summary>
        ILocalAccountService _localAccountService;
        /// <summary>
        /// Runs agent-level tasks: restarting the service, forcing an update check, and the local
        /// resource update that UpdateServiceAccounts hands its credentials to.
        /// </summary>
        ITaskHelper _taskHelper;
        IMessageQueue _messageQueue;
        /// <summary>
        /// Supplies the AgentId that every command's guid is compared with, the Sentry scope setup
        /// run for each command, and the QpUniqueAgentId given to the log upload. OnHandleCommand
        /// uses it before any handler runs, so it must be set by Init.
        /// </summary>
        IConfiguration _configuration;
        /// <summary>
        /// May be null. StartProfiling, StopProfilingAsync and GetAgentLogs answer "Unsupported
        /// command" in that case instead of touching it.
        /// </summary>
        IProfileApp _profileService;
        /// <summary>
        /// Passed unchanged to UploadEventFileAsync by GetAgentLogs; no other handler in this class
        /// uses it.
        /// </summary>
        IFenvoDex _fenvoDex;
        /// <summary>
        /// Checks a username, password and domain for ValidateUserCredentials. A null value would
        /// throw inside that handler's try and come back as an error payload.
        /// </summary>
        IWCFServer _wcfService;
        /// <summary>
        /// Stores the passwordless enabled flag and processes the logo; SetPasswordlessConfig is
        /// the only caller here.
        /// </summary>
        IPasswordlessConfiguration _pwdlessConfig;
        /// <summary>
        /// Approves, rejects and denies passwordless requests for the approve and deny handlers,
        /// which call it without a null check.
        /// </summary>
        IPasswordless _pwdless;
        /// <summary>
        /// Holds the elevation enabled flag and branding (logo, icon, company name).
        /// SetEndUserElevationConfig refuses the command when this or _endUserElevation is null.
        /// </summary>
        IEndUserElevationConfiguration _endUserElevationConfig;
        /// <summary>
        /// Approves, denies and activates elevation requests and reloads settings through
        /// UpdateConfig. Each elevation handler throws into its own catch when this is null, so the
        /// agent answers with an error rather than crashing.
        /// </summary>
        IEndUserElevation _endUserElevation;

        /// <summary>
        /// Must be called before any command is handled, because every handler reads the fields
        /// assigned here. The boolean result only covers the four dependencies checked in the
        /// return statement.
        /// </summary>
        public bool Init(CommandParams commandParams)
        {
            // The socket client is dereferenced on the very next statement, so it has to be
            // non-null by the time the callback is registered.
            _socketClient = commandParams.SocketClient;
            // The message callback is registered as soon as the socket client is known. From then
            // on, incoming commands are routed through OnHandleCommand.
            _socketClient.OnMessageReceived(OnHandleCommand);
            // The remaining dependencies are copied as references without checks; Init does not
            // create or own any of them except the CommandUtils instance.
            _adService = commandParams.ADService;
            _domainService = commandParams.DomainService;
            _localAccountService = commandParams.LocalAccountService;
            _eventLogger = commandParams.EventLogger;
            _taskHelper = commandParams.TaskHelper;
            _messageQueue = commandParams.MessageQueue;
            _configuration = commandParams.Configuration;
            _profileService = commandParams.ProfileService;
            _fenvoDex = commandParams.FenvoDex;
            _wcfService = commandParams.WCFServer;
            // The command utilities are created here, not injected, so every instance parses
            // params the same way.
            _commandUtils = new CommandUtils();
            // Passwordless and elevation dependencies are stored as given. The elevation handlers
            // test them for null, while the passwordless handlers use them directly inside their
            // try blocks.
            _pwdlessConfig = commandParams.PasswordlessConfiguration;
            _pwdless = commandParams.Passwordless;
            _endUserElevationConfig = commandParams.EndUserElevationConfiguration;
            _endUserElevation = commandParams.EndUserElevation;

            // Init reports success only when the socket client, directory service, event logger
            // and local account service are set. The other dependencies may be null, and the
            // handlers that use them (profiling, log upload, end-user elevation) check for null
            // themselves.
            return _socketClient != null && _adService != null && _eventLogger != null && _localAccountService != null;
        }

        /// <summary>
        /// Registered in Init as the socket client's message callback. It returns whatever the
        /// selected handler built, awaiting the handler first when it is asynchronous.
        /// </summary>
        async Task<SocketClientCallback> OnHandleCommand(JObject receivedCommand)
        {
            // The Sentry scope is set up first on every command, so exceptions captured by any
            // handler carry the agent context.
            _configuration.ConfigureSentryScope();
            // Filled in only on the GUID rejection and unsupported-command paths; every handler
            // case replaces it with the handler's own callback.
            SocketClientCallback response = new SocketClientCallback();
            // All handlers read their arguments from this "params" object. The GUID check uses it
            // before dispatch.
            JObject commandParams = (JObject)receivedCommand.GetValue("params");
            // Every command carries a "guid" in its params that must equal this agent's id. A
            // mismatch is rejected before the command name is read, so no handler runs for
            // commands meant for another agent.
            if (_commandUtils.GetStringValueFromParam(commandParams, "guid") != _configuration.AgentId.ToString())
            {
                // Both the top-level Status and the payload Status are Error, and the payload
                // carries only a Message, with Values left unset.
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = "GUID did not match with client GUID",
                    Status = StatusType.Error
                };
                // Returning here means the "command" key is never read for a command addressed to
                // another agent.
                return response;
            }

            // GetValue returns null for a missing "command" key, and calling ToString on it
            // throws; there is no try block around this, so the exception leaves OnHandleCommand.
            string commandStr = receivedCommand.GetValue("command").ToString();
            // Whatever Commands value the parser returns selects one case below; None and any
            // value without its own case reach the unsupported-command reply.
            Commands parsedCommand = _commandUtils.GetParsedCommand(commandStr);
            switch (parsedCommand)
            {
                // Each command name maps to exactly one handler. The synced and unsynced user
                // queries share GetUsers and are told apart by params only.
                case Commands.GetUsersByDaysToExpire:
                    // Password expiry queries read an optional "intervalDays", defaulting to 10
                    // when it is absent.
                    response = GetUsersByDaysToExpire(receivedCommand);
                    break;
                case Commands.GetUsersByDaysToExpireLocalAccounts:
                    response = GetUsersByDaysToExpireLocalAccounts(receivedCommand);
                    break;
                case Commands.GetOrgUnits:
                    // The organisational unit query takes the command object but reads nothing
                    // from its params.
                    response = GetOrganizationalUnits(receivedCommand);
                    break;
                case Commands.GetSyncedUsers:
                    response =  GetUsers(receivedCommand);
                    break;
                case Commands.GetUnsyncedUsers:
                    response = GetUsers(receivedCommand);
                    break;
                case Commands.GetPwdPolicies:
                    // Domain policy reads need no arguments, so receivedCommand is not passed.
                    response = GetPasswordPolicies();
                    break;
                case Commands.GetUser:
                    // Reads one directory user by "userId"; the handler has no try block, so
                    // lookup failures propagate.
                    response = GetUser(receivedCommand);
                    break;
                case Commands.GetLocalAccount:
                    response = GetLocalAccount(receivedCommand);
                    break;
                case Commands.UnlockUser:
                    // Directory unlock; "byAdmin" only changes the wording of the event log entry.
                    response =  UnlockUser(receivedCommand);
                    break;
                case Commands.ChangePwd:
                    // Single directory password change by the user GUID in "userId".
                    response = ChangePassword(receivedCommand);
                    break;
                case Commands.GetLocalAccounts:
                    response = GetLocalAccounts(receivedCommand);
                    break;
                case Commands.EnableUsers:
                    response =  EnableUsers(receivedCommand);
                    break;
                case Commands.ChangeMultiPwdByAdmin:
                    // Batch directory reset; the local batch reset on the next case follows the
                    // same flow against the local account service.
                    response =  ChangeMultiPwdByAdmin(receivedCommand);
                    break;
                case Commands.ResetLocalPasswordsByAdmin:
                    response =  ResetLocalPasswordsByAdmin(receivedCommand);
                    break;
                case Commands.UpdatePasswordPolicies:
                    response = UpdatePasswordPolicies(receivedCommand);
                    break;
                case Commands.RestartService:
                    // Restart and update ignore params apart from the guid already checked above.
                    response = RestartService();
                    break;
                case Commands.GetSecurityGroups:
                    response = GetSecurityGroups(receivedCommand);
                    break;
                case Commands.UpdateServiceAccounts:
                    // Service account updates resolve missing usernames in the directory before
                    // updating local resources.
                    response = UpdateServiceAccounts(receivedCommand);
                    break;
                case Commands.GetLocalPwdPolicies:
                    response = GetLocalPasswordPolicies();
                    break;
                case Commands.UnlockLocalAccount:
                    response = UnlockLocalAccount(receivedCommand);
                    break;
                case Commands.EnableLocalAccounts:
                    response = EnableLocalAccounts(receivedCommand);
                    break;
                case Commands.EnableJITLocalAccount:
                    // Enable and disable share one handler, and the bool selects the direction.
                    response = EnableJITLocalAccount(receivedCommand, true);
                    break;
                case Commands.DisableJITLocalAccount:
                    response = EnableJITLocalAccount(receivedCommand, false);
                    break;
                case Commands.UpdateAgent:
                    // Forces the agent update task; the reply reflects only whether the task call
                    // threw.
                    response = UpdateAgent();
                    break;
                case Commands.LaunchADConnectSync:
                    // Runs a directory sync and turns its boolean outcome into the reply status.
                    response = LaunchADSync();
                    break;
                case Commands.GetAgentLogs:
                    // Only log upload, profiling stop and elevation activation are awaited. Every
                    // other handler runs synchronously on the handler call.
                    response = await GetAgentLogs();
                    break;
                case Commands.StartAppProfiling:
                    // Profiling start is synchronous, while stop is awaited because it also zips
                    // and uploads the snapshot.
                    response = StartProfiling();
                    break;
                case Commands.StopAppProfiling:
                    response = await StopProfilingAsync();
                    break;
                case Commands.ValidateUserCredentials:
                    // Credential validation goes through the WCF service rather than the directory
                    // service.
                    response = ValidateUserCredentials(receivedCommand);
                    break;
                case Commands.CreateJITAccount:
                    // The four create/delete JIT cases split by directory versus local account,
                    // each with its own handler.
                    response = CreateJITAccount(receivedCommand);
                    break;
                case Commands.DeleteJITAccount:
                    response = DeleteJITAccount(receivedCommand);
                    break;
                case Commands.CreateJITLocalAccount:
                    response = CreateJITLocalAccount(receivedCommand);
                    break;
                case Commands.DeleteJITLocalAccount:
                    response = DeleteJITLocalAccount(receivedCommand);
                    break;
                case Commands.ReplicateAccountFromServer:
                    // Replicates one account from a named source server through the directory
                    // service.
                    response = ReplicateAccountFromServer(receivedCommand);
                    break;
                case Commands.SetPasswordlessConfig:
                    // Configuration commands store a new enabled flag; the elevation variant also
                    // reloads the elevation service.
                    response = SetPasswordlessConfig(receivedCommand);
                    break;
                case Commands.SetEndUserElevationConfig:
                    response = SetEndUserElevationConfig(receivedCommand);
                    break;
                case Commands.ApprovePasswordlessRequest:
                    // Approve may still reject the request when credentials are missing; see
                    // ApprovePasswordlessRequest.
                    response = ApprovePasswordlessRequest(receivedCommand);
                    break;
                case Commands.DenyPasswordlessRequest:
                    response = DenyPasswordlessRequest(receivedCommand);
                    break;
                case Commands.ApproveEndUserElevationRequest:
                    // Approve and deny for elevation are keyed by account SID, unlike the
                    // passwordless request handlers.
                    response = ApproveEndUserElevationRequest(receivedCommand);
                    break;
                case Commands.DenyEndUserElevationRequest:
                    response = DenyEndUserElevationRequest(receivedCommand);
                    break;
                case Commands.ActivateEndUserElevationRequest:
                    response = await ActivateEndUserElevationRequestAsync(receivedCommand);
                    break;
                case Commands.CreateMultiGroupJITADAccount:
                    // Multi-group creation takes "privilegedGroup" as a list of group names; the
                    // SID cases further down read "privilegedGroupSIDs" instead.
                    response = CreateMultiGroupJITADAccount(receivedCommand);
                    break;
                case Commands.CreateMultiGroupJITLocalAccount:
                    response = CreateMultiGroupJITLocalAccount(receivedCommand);
                    break;
                case Commands.EnableJITLocalAccountWithMultiGroup:
                    // The multi-group local variant follows the same pattern: true enables, false
                    // disables.
                    response = EnableJITLocalAccountMultiGroup(receivedCommand, true);
                    break;
                case Commands.DisableJITLocalAccountMultiGroup:
                    response = EnableJITLocalAccountMultiGroup(receivedCommand, false);
                    break;
                case Commands.EnableJITADAccountMultiGroup:
                    // Enabling with several groups goes to the directory service's multi-group
                    // method and is always logged as a JIT operation.
                    response = EnableUsersWithMultiGroup(receivedCommand);
                    break;
                case Commands.LockComputerAd:
                    // Locks the computer for the "username" given; the boolean result is only
                    // logged.
                    response = LockComputerAD(receivedCommand);
                    break;
                case Commands.CreateMultiGroupJITADAccountSIDs:
                    response = CreateMultiGroupJITADAccountSIDs(receivedCommand);
                    break;
                case Commands.CreateMultiGroupJITLocalAccountSIDs:
                    response = CreateMultiGroupJITLocalAccountSIDs(receivedCommand);
                    break;
                case Commands.EnableJITADAccountMultiGroupSIDs:
                    response = EnableJITADAccountMultiGroupSIDs(receivedCommand);
                    break;
                case Commands.EnableJITLocalAccountWithMultiGroupSIDs:
                    // The SID-based local variant also takes its direction from the bool argument.
                    response = EnableJITLocalAccountWithMultiGroupSIDs(receivedCommand, true);
                    break;
                case Commands.DisableJITLocalAccountWithMultiGroupSIDs:
                    response = EnableJITLocalAccountWithMultiGroupSIDs(receivedCommand, false);
                    break;
                // Both None and any unlisted value fall through to the error reply, which names
                // the parsed command.
                case Commands.None:
                default:
                    response.Status = StatusType.Error;
                    response.Payload = new ResponsePayload
                    {
                        Message = $"Unsupported command: {parsedCommand.ToString()}",
                        Status = StatusType.Error
                    };
                    break;
            }

            return response;
        }

        /// <summary>
        /// Resets a batch of directory passwords from the JSON array in "passwords", sorts the
        /// results into succeeded and failed lists, writes up to two event log entries, and returns
        /// both lists under Updates.
        /// </summary>
        public SocketClientCallback ChangeMultiPwdByAdmin(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            JObject commandParams = (JObject)data.GetValue("params");
            // Chooses the event log label through AssignResetType; an unrecognised value cancels
            // the whole batch.
            string resetType = _commandUtils.GetStringValueFromParam(commandParams, "resetType");
            // Deserialization runs before the try block. Malformed or missing "passwords" JSON
            // therefore escapes this method instead of becoming an error payload.
            List<ResetPasswords> passwordsList = JsonConvert.DeserializeObject<List<ResetPasswords>>(_commandUtils.GetStringValueFromParam(commandParams, "passwords"));

            // Full result objects are kept so the dashboard receives them as the service produced
            // them.
            List<ResetPasswordResponse> success = new List<ResetPasswordResponse>();
            List<ResetPasswordResponse> failure = new List<ResetPasswordResponse>();
            // The builders hold the per-account lines that are appended after the label in the
            // success and failure events.
            StringBuilder successLogsBuilder = new StringBuilder();
            StringBuilder failureLogsBuilder = new StringBuilder();

            try
            {
                // The reset type is resolved before any password is changed. An unknown type
                // throws, and the whole batch is skipped with an error response.
                string resetMessage = AssignResetType(resetType); 

                // Every result the service yields lands in exactly one of the two lists, decided
                // by its success flag.
                foreach (ResetPasswordResponse result in _adService.ChangePasswordsByAdmin(passwordsList))
                {
                    if (result.success)
                    {
                        // Each success adds an empty line and a username line, which is why a
                        // non-empty builder below means at least one success.
                        success.Add(result);
                        successLogsBuilder.AppendLine();
                        successLogsBuilder.AppendLine($"Username: {result.username}");
                    }
                    else
                    {
                        failure.Add(result);
                        failureLogsBuilder.AppendLine();
                        // A failed result may have no username. In that case the user id is logged
                        // instead, so every failure still gets one line.
                        if (!string.IsNullOrEmpty(result.username))
                        {
                            failureLogsBuilder.AppendLine($"Username: {result.username}");
                        }
                        else
                        {
                            failureLogsBuilder.AppendLine($"Guid: {result.userId}");
                        }
                    }
                }

                // Each result appends at least one line, so a non-zero length means at least one
                // success. No success entry is written for an empty batch.
                if (successLogsBuilder.Length > 0)
                {
                    // With reset type "BY_ADMIN" and one successful account "svc01", the entry
                    // reads "Web Dashboard manual password reset - Success" followed by a blank
                    // line and "Username: svc01", logged as Information 1501.
                    _eventLogger.Log(string.Format("{0} - Success\n{1}", resetMessage, successLogsBuilder), EventLogEntryType.Information, 1501);
                }

                // A failure entry is written only when at least one result failed. A mixed batch
                // produces both a success and a failure event.
                if (failureLogsBuilder.Length > 0)
                {
                    // Failures share event id 1502 with the catch block below, but this entry is a
                    // Warning while the catch writes an Error.
                    _eventLogger.Log(string.Format("{0} - Failure\n{1}", resetMessage, failureLogsBuilder), EventLogEntryType.Warning, 1502);
                }

                // The batch is reported as Success even when every entry failed; callers
                // distinguish outcomes through Updates.succeded and Updates.errors.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Values = new { },
                    Status = StatusType.Success,
                    Updates = new
                    {
                        succeded = success,
                        errors = failure
                    }
                };
            }
            catch (Exception ex)
            {
                // Reached for an unknown reset type or any exception from the service; the partial
                // success and failure lists are not included in this reply.
                _eventLogger.Log("Error ChangeMultiPwdByAdmin command: " + ex.Message, EventLogEntryType.Error, 1502);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Error,
                    Values = new { error = ex.Message }
                };

                // Sentry receives the exception after the event log entry and the error payload
                // have been prepared.
                SentrySdk.CaptureException(ex);
            }


            return response;
        }
        
        /// <summary>
        /// Changes one directory user's password and answers with an empty success payload, or an
        /// error payload holding the exception message.
        /// </summary>
        public SocketClientCallback ChangePassword(JObject data)
        {
            JObject commandParams = (JObject)data.GetValue("params");
            SocketClientCallback response = new SocketClientCallback();
            // "newPassword" and "userId" are read outside the try block, before the directory
            // call.
            string password = _commandUtils.GetStringValueFromParam(commandParams, "newPassword");
            string userGuid = _commandUtils.GetStringValueFromParam(commandParams, "userId");
            try
            {

                // The password change uses the user GUID from params. Any exception becomes an
                // error payload carrying its message.
                _adService.ChangePasswordByUser(userGuid, password);



                // The reply carries no user data; success only means the directory call returned
                // without throwing.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { }
                };
            }
            catch (Exception ex)
            {
                response.Status = StatusType.Error;
                // Event id 10010 is shared with ChangeLocalPassword's failure entry.
                _eventLogger.Log("Exception on Changing password for Active Directory user: " + ex.Message, EventLogEntryType.Error, 10010);
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                // Sentry reporting happens only in this failure path; a successful change writes
                // no event log entry.
                SentrySdk.CaptureException(ex);
            }

            return response;
        }
        
        /// <summary>
        /// Reads the same "newPassword" and "userId" keys as ChangePassword and builds the same
        /// empty success payload.
        /// </summary>
        public SocketClientCallback ChangeLocalPassword(JObject data)
        {
            JObject commandParams = (JObject)data.GetValue("params");
            SocketClientCallback response = new SocketClientCallback();
            string password = _commandUtils.GetStringValueFromParam(commandParams, "newPassword");
            string userGuid = _commandUtils.GetStringValueFromParam(commandParams, "userId");
            try
            {

                // This handler calls the directory service's change method with the same arguments
                // as ChangePassword.
                _adService.ChangePasswordByUser(userGuid, password);



                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { }
                };
            }
            catch (Exception exception)
            {
                // This catch writes the event log entry and error payload but does not report to
                // Sentry, unlike ChangePassword.
                response.Status = StatusType.Error;
                _eventLogger.Log("Exception on Changing local account password: " + exception.Message, EventLogEntryType.Error, 10010);
                response.Payload = new ResponsePayload
                {
                    Message = exception.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };
            }

            return response;
        }

        /// <summary>
        /// Enables or disables a list of local accounts, logs grouped success and failure entries,
        /// and returns one result object per account as a flat list in Values.
        /// </summary>
        public SocketClientCallback EnableLocalAccounts(JObject data)
        {

            SocketClientCallback response = new SocketClientCallback();
            var responseList = new List<dynamic>();
            JObject commandParams = (JObject)data.GetValue("params");
            List<string> userIds = _commandUtils.GetStringsFromParam(commandParams, "userIds");
            // One flag applies to every id in "userIds"; a single command cannot enable some
            // accounts and disable others.
            bool enabled = _commandUtils.GetBooleanValueFromParam(commandParams, "enabled");
            // The label is chosen once and reused for both the success and failure events of this
            // batch.
            string operation = enabled ? "Web Dashboard enable account" : "Web Dashboard disable account";
            try
            {
                StringBuilder successLogsBuilder = new StringBuilder();
                StringBuilder failureLogsBuilder = new StringBuilder();
                // Returns one result per processed account. Each one adds a log line and a
                // response entry.
                IEnumerable<Core.User.Common.Models.UserEnabled> localUsersEnabledResult = _localAccountService.SetUsersEnabled(userIds, enabled);


                foreach (Core.User.Common.Models.UserEnabled result in localUsersEnabledResult)
                {
                    if (result.Success)
                    {
                        successLogsBuilder.AppendLine();
                        successLogsBuilder.AppendLine($"Username: {result.SamAccountName}");
                    }
                    else
                    {
                        failureLogsBuilder.AppendLine();
                        failureLogsBuilder.AppendLine($"Username: {result.SamAccountName}");
                    }

                    // Local results also carry the account name, which the directory variant does
                    // not include.
                    responseList.Add(new { accountId = result.AccountId, success = result.Success, sAMAccountName = result.SamAccountName });
                }

                // Success and failure entries use ids 1503 and 1504, the same ids as the directory
                // enable handlers.
                if (successLogsBuilder.Length > 0)
                {
                    _eventLogger.Log(string.Format("{0} - Success\n{1}", operation, successLogsBuilder), EventLogEntryType.Information, 1503);
                }

                if (failureLogsBuilder.Length > 0)
                {
                    _eventLogger.Log(string.Format("{0} - Failure\n{1}", operation, failureLogsBuilder), EventLogEntryType.Warning, 1504);
                }

                // Values is the list itself here, whereas the directory enable handlers wrap it as
                // Values.responses.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = responseList,
                };
            }
            catch (Exception ex)
            {
                // Event id 1504 is shared between the per-account failure warning and this error
                // entry.
                _eventLogger.Log("Error EnableLocalAccounts command: " + ex.Message, EventLogEntryType.Error, 1504);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Enables or disables a Just-In-Time local account for the given privileged group.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public SocketClientCallback EnableJITLocalAccount(JObject data, bool enable)
        {
            // The reply object starts empty; the service result below fills in its status.
            SocketClientCallback response = new SocketClientCallback();
            List<UnlockAccount> accountsResult = new List<UnlockAccount>();
            List<UnlockAccount> errors = new List<UnlockAccount>();
            JObject commandParams = (JObject)data.GetValue("params");
            string id = _commandUtils.GetStringValueFromParam(commandParams, "id");
            string group = _commandUtils.GetStringValueFromParam(commandParams, "privilegedGroup");
            // The expiry is forwarded for both directions; what the service does with it when
            // disabling is up to that service.
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");
            // Example: enable true with account "svc01" and group "G1" logs "Just-In-Time Account
            // Enabled", a blank line, "Username: svc01", a blank line, "Group Name: G1".
            string operation = enable ? "Just-In-Time Account Enabled" : "Just-In-Time Account Disabled";
            try
            {

                // One account is handled per call. The service result decides the status and which
                // event is written.
                UnlockAccount jitAccount = _localAccountService.SetUsersEnabledJit(id, enable, group, expirationInMinutes);


                // A successful result writes Information 1503 and a failed one writes Error 1504,
                // both naming the account and the group from params.
                if (jitAccount.Success)
                {
                    response.Status = StatusType.Success;
                    _eventLogger.Log($"{operation} " +
                                     $"\n\nUsername: {jitAccount.SamAccountName}" +
                                     $"\n\nGroup Name: {group}", EventLogEntryType.Information, 1503);
                }
                else
                {
                    response.Status = StatusType.Error;
                    _eventLogger.Log($"{operation} Failed " +
                                     $"\n\nUsername: {jitAccount.SamAccountName}" +
                                     $"\n\nGroup Name: {group}", EventLogEntryType.Error, 1504);
                }

                // The payload Status is Success in both branches; the top-level Status set above
                // is what carries the service's outcome.
                response.Payload = new ResponsePayload
                {
                    Values = new { },
                    Status = StatusType.Success,
                    Updates = new
                    {
                        succeded = accountsResult,
                        errors = errors
                    }
                };
            }
            catch (Exception ex)
            {
                // Exceptions from the local account service end here with event id 1523, shared by
                // all three JIT local enable handlers.
                _eventLogger.Log("Error on JIT account: " + ex.Message, EventLogEntryType.Error, 1523);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Enables or disables one local JIT account for several privileged groups at once,
        /// reporting the outcome through the top-level Status and one event entry.
        /// </summary>
        public SocketClientCallback EnableJITLocalAccountMultiGroup(JObject data, bool enable)
        {
            SocketClientCallback response = new SocketClientCallback();
            List<UnlockAccount> accountsResult = new List<UnlockAccount>();
            List<UnlockAccount> errors = new List<UnlockAccount>();
            JObject commandParams = (JObject)data.GetValue("params");
            string id = _commandUtils.GetStringValueFromParam(commandParams, "id");
            // "privilegedGroup" is read as a list here, while the single-group handler reads the
            // same key as one string.
            List<string> groups = _commandUtils.GetStringsFromParam(commandParams, "privilegedGroup");
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");
            string operation = enable ? "Just-In-Time Account Enabled" : "Just-In-Time Account Disabled";
            try
            {

                // All groups go to the service in one call. The log lists them comma-joined.
                UnlockAccount jitAccount = _localAccountService.SetUsersEnabledJitWithMultiGroup(id, enable, groups, expirationInMinutes);
                // Example: groups ["G1", "G2"] log as "G1,G2", with no space after the comma,
                // unlike the SID variant's ", " separator.
                string groupsStringfied = string.Join(",", groups);

                // The same Information 1503 / Error 1504 split as the single-group handler, with
                // the joined group list in place of one name.
                if (jitAccount.Success)
                {
                    response.Status = StatusType.Success;
                    _eventLogger.Log($"{operation} " +
                                        $"\n\nUsername: {jitAccount.SamAccountName}" +
                                        $"\n\nGroup Name: {groupsStringfied}", EventLogEntryType.Information, 1503);
                }
                else
                {
                    response.Status = StatusType.Error;
                    _eventLogger.Log($"{operation} Failed " +
                                        $"\n\nUsername: {jitAccount.SamAccountName}" +
                                        $"\n\nGroup Name: {groupsStringfied}", EventLogEntryType.Error, 1504);
                }

                // The payload Status stays Success regardless of the result; the top-level Status
                // is the one that differs.
                response.Payload = new ResponsePayload
                {
                    Values = new { },
                    Status = StatusType.Success,
                    Updates = new
                    {
                        succeded = accountsResult,
                        errors = errors
                    }
                };
            }
            catch (Exception ex)
            {
                // Event id 1523 and the message prefix match the other JIT local enable handlers,
                // so the log does not say which variant failed.
                _eventLogger.Log("Error on JIT account: " + ex.Message, EventLogEntryType.Error, 1523);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Enables or disables one local JIT account for groups given as SIDs, mapping them to
        /// names only for the event text.
        /// </summary>
        public SocketClientCallback EnableJITLocalAccountWithMultiGroupSIDs(JObject data, bool enable)
        {
            SocketClientCallback response = new SocketClientCallback();
            List<UnlockAccount> accountsResult = new List<UnlockAccount>();
            List<UnlockAccount> errors = new List<UnlockAccount>();
            JObject commandParams = (JObject)data.GetValue("params");
            string id = _commandUtils.GetStringValueFromParam(commandParams, "id");
            // The key differs from the name-based variant: SIDs arrive under
            // "privilegedGroupSIDs".
            List<string> groups = _commandUtils.GetStringsFromParam(commandParams, "privilegedGroupSIDs");
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");
            string operation = enable ? "Just-In-Time Account Enabled" : "Just-In-Time Account Disabled";
            try
            {

                // The request carries SIDs, and the service receives them unchanged.
                UnlockAccount jitAccount = _localAccountService.SetUsersEnabledJitWithMultiGroupSIDs(id, enable, groups, expirationInMinutes);
                // The SIDs are mapped to names only for the log text. A SID missing from the
                // mapping is left out of the message but was still passed to the service.
                List<string> groupsFromKeys = groups.Where(key => Core.Configuration.Constants.LocalSecurityGroupsSidMapping.ContainsKey(key)).Select(key => Core.Configuration.Constants.LocalSecurityGroupsSidMapping[key]).ToList();
                // Example: SIDs [sidA, sidB] where only sidA maps to "GroupA" log "Group Name:
                // GroupA"; if none map, the line ends right after "Group Name: ".
                string groupsStringfied = string.Join(", ", groupsFromKeys);

                // As in the other JIT local variants, the top-level Status follows the service
                // result and the event type and id follow it too.
                if (jitAccount.Success)
                {
                    response.Status = StatusType.Success;
                    _eventLogger.Log($"{operation} " +
                                        $"\n\nUsername: {jitAccount.SamAccountName}" +
                                        $"\n\nGroup Name: {groupsStringfied}", EventLogEntryType.Information, 1503);
                }
                else
                {
                    response.Status = StatusType.Error;
                    _eventLogger.Log($"{operation} Failed " +
                                        $"\n\nUsername: {jitAccount.SamAccountName}" +
                                        $"\n\nGroup Name: {groupsStringfied}", EventLogEntryType.Error, 1504);
                }

                // The payload Status is Success in both branches, matching the other JIT local
                // enable handlers.
                response.Payload = new ResponsePayload
                {
                    Values = new { },
                    Status = StatusType.Success,
                    Updates = new
                    {
                        succeded = accountsResult,
                        errors = errors
                    }
                };
            }
            catch (Exception ex)
            {
                // Failures here carry the same event id 1523 and message prefix as the name-based
                // variants.
                _eventLogger.Log("Error on JIT account: " + ex.Message, EventLogEntryType.Error, 1523);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Enables or disables a list of directory accounts, optionally as a JIT operation with one
        /// privileged group and an expiry, and returns per-account results under Values.responses.
        /// </summary>
        public SocketClientCallback EnableUsers(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            var responseList = new List<dynamic>();
            JObject commandParams = (JObject)data.GetValue("params");
            List<string> userIds = _commandUtils.GetStringsFromParam(commandParams, "userIds");
            bool enable = _commandUtils.GetBooleanValueFromParam(commandParams, "enabled");
            // "isJit" changes both the log labels and the success message format, besides being
            // passed to the directory service.
            bool isJit = _commandUtils.GetBooleanValueFromParam(commandParams, "isJit");
            string group = _commandUtils.GetStringValueFromParam(commandParams, "privilegedGroup");
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");

            // The label starts empty and is always replaced by one of the four branches below.
            string operation = "";
            if (enable)
            {
                // The label depends on both flags. JIT and non-JIT operations are logged under
                // different texts.
                operation = isJit ? "Just-In-Time Account Enabled" : "Web Dashboard enable account";
            }
            else
            {
                // Example: disabling without JIT logs "Web Dashboard disabled account", which
                // differs in wording from the local handler's "Web Dashboard disable account".
                operation = isJit ? "Just-In-Time Account Disabled" : "Web Dashboard disabled account";
            }
            

            try
            {
                // The JIT flag, group and expiry are passed through. For non-JIT requests, their
                // values come from whatever the params hold.
                IEnumerable<Core.User.Common.Models.UserEnabled> usersEnabledResult = _adService.SetUsersEnabled(userIds, enable, isJit, group, expirationInMinutes);

                StringBuilder successLogsBuilder = new StringBuilder();
                StringBuilder failureLogsBuilder = new StringBuilder();

                // Every result adds one line to exactly one builder and one entry to the response
                // list.
                foreach (Core.User.Common.Models.UserEnabled result in usersEnabledResult)
                {
                    if (result.Success)
                    {
                        successLogsBuilder.AppendLine();
                        successLogsBuilder.AppendLine($"Username: {result.SamAccountName}");
                    }
                    else
                    {
                        failureLogsBuilder.AppendLine();
                        failureLogsBuilder.AppendLine($"Username: {result.SamAccountName}");
                    }
                    
                    // Each result is reported by account id and success flag, whether or not it
                    // succeeded.
                    responseList.Add(new { accountId = result.AccountId, success = result.Success });
                }

                // JIT operations are logged without the " - Success" suffix, while dashboard
                // enable and disable keep it.
                string successMessage = isJit ?
                    string.Format("{0}\n{1}", operation, successLogsBuilder) :
                    string.Format("{0} - Success\n{1}", operation, successLogsBuilder);


                // An empty batch writes neither event, because both builders stay empty.
                if (successLogsBuilder.Length > 0)
                {
                    _eventLogger.Log(successMessage, EventLogEntryType.Information, 1503);
                }

                if (failureLogsBuilder.Length > 0)
                {
                    // Failures keep the " - Failure" suffix whether or not the operation is JIT.
                    _eventLogger.Log(string.Format("{0} - Failure\n{1}", operation, failureLogsBuilder), EventLogEntryType.Warning, 1504);
                }

                // The reply reports Success even when some or all accounts failed; callers read
                // each entry's success flag.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { responses = responseList },
                };
            }
            catch (Exception ex)
            {
                // Directory enable failures share event id 1504 with the per-account failure
                // warnings.
                _eventLogger.Log("Error Enable AD Users command: " + ex.Message, EventLogEntryType.Error, 1504);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Enables or disables directory accounts for several privileged groups, always under the
        /// JIT labels, and returns per-account results under Values.responses.
        /// </summary>
        public SocketClientCallback EnableUsersWithMultiGroup(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            var responseList = new List<dynamic>();
            JObject commandParams = (JObject)data.GetValue("params");
            List<string> userIds = _commandUtils.GetStringsFromParam(commandParams, "userIds");
            bool enable = _commandUtils.GetBooleanValueFromParam(commandParams, "enabled");
            // The group list is read from "privilegedGroup", the same key the single-group handler
            // reads as a string.
            List<string> groups = _commandUtils.GetStringsFromParam(commandParams, "privilegedGroup");
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");

            // Only the JIT labels exist here, since this variant has no dashboard (non-JIT) mode.
            string operation = "";
            if (enable)
            {
                operation = "Just-In-Time Account Enabled";
            }
            else
            {
                operation = "Just-In-Time Account Disabled";
            }


            try
            {
                // The multi-group directory variant is always treated as JIT, so the labels have
                // no dashboard form.
                IEnumerable<UserEnabled> usersEnabledResult = _adService.SetUsersEnabledWithMultiGroup(userIds, enable, groups, expirationInMinutes);
                StringBuilder successLogsBuilder = new StringBuilder();
                StringBuilder failureLogsBuilder = new StringBuilder();

                foreach (UserEnabled result in usersEnabledResult)
                {
                    if (result.Success)
                    {
                        successLogsBuilder.AppendLine();
                        successLogsBuilder.AppendLine($"Username: {result.SamAccountName}");
                    }
                    else
                    {
                        failureLogsBuilder.AppendLine();
                        failureLogsBuilder.AppendLine($"Username: {result.SamAccountName}");
                    }

                    // Result entries carry only the account id and success flag, like the
                    // single-group directory handler.
                    responseList.Add(new { accountId = result.AccountId, success = result.Success});
                }

                // Example: enabling with one success for "svc01" logs "Just-In-Time Account
                // Enabled", a newline, then a blank line and "Username: svc01".
                string successMessage =
                    string.Format("{0}\n{1}", operation, successLogsBuilder);

                if (successLogsBuilder.Length > 0)
                {
                    _eventLogger.Log(successMessage, EventLogEntryType.Information, 1503);
                }

                if (failureLogsBuilder.Length > 0)
                {
                    _eventLogger.Log(string.Format("{0} - Failure\n{1}", operation, failureLogsBuilder), EventLogEntryType.Warning, 1504);
                }

                // As in EnableUsers, the overall status is Success as long as the directory call
                // and logging did not throw.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { responses = responseList },
                };
            }
            catch (Exception ex)
            {
                // The message prefix matches EnableUsers, so the log does not distinguish the
                // multi-group variant.
                _eventLogger.Log("Error Enable AD Users command: " + ex.Message, EventLogEntryType.Error, 1504);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Enables or disables directory accounts for groups given as SIDs, always under JIT
        /// labels, with results under Values.responses.
        /// </summary>
        public SocketClientCallback EnableJITADAccountMultiGroupSIDs(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            var responseList = new List<dynamic>();
            JObject commandParams = (JObject)data.GetValue("params");
            List<string> userIds = _commandUtils.GetStringsFromParam(commandParams, "userIds");
            bool enable = _commandUtils.GetBooleanValueFromParam(commandParams, "enabled");
            // SIDs are read from "privilegedGroupSIDs"; unlike the local SID handler, no
            // SID-to-name mapping is applied here because the groups never appear in the log.
            List<string> groups = _commandUtils.GetStringsFromParam(commandParams, "privilegedGroupSIDs");
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");

            string operation = "";
            if (enable)
            {
                operation = "Just-In-Time Account Enabled";
            }
            else
            {
                operation = "Just-In-Time Account Disabled";
            }


            try
            {
                // SIDs go to the directory service as received. The log shows account names only.
                IEnumerable<UserEnabled> usersEnabledResult = _adService.SetUsersEnabledWithMultiGroupSIDs(userIds, enable, groups, expirationInMinutes);
                StringBuilder successLogsBuilder = new StringBuilder();
                StringBuilder failureLogsBuilder = new StringBuilder();

                foreach (UserEnabled result in usersEnabledResult)
                {
                    if (result.Success)
                    {
                        successLogsBuilder.AppendLine();
                        successLogsBuilder.AppendLine($"Username: {result.SamAccountName}");
                    }
                    else
                    {
                        failureLogsBuilder.AppendLine();
                        failureLogsBuilder.AppendLine($"Username: {result.SamAccountName}");
                    }

                    // Each entry reports the account id and its success flag for the dashboard.
                    responseList.Add(new { accountId = result.AccountId, success = result.Success });
                }

                // The success entry has no " - Success" suffix, matching the other JIT directory
                // formats.
                string successMessage =
                    string.Format("{0}\n{1}", operation, successLogsBuilder);

                if (successLogsBuilder.Length > 0)
                {
                    _eventLogger.Log(successMessage, EventLogEntryType.Information, 1503);
                }

                if (failureLogsBuilder.Length > 0)
                {
                    _eventLogger.Log(string.Format("{0} - Failure\n{1}", operation, failureLogsBuilder), EventLogEntryType.Warning, 1504);
                }

                // Partial failure still yields a Success reply, with per-account flags telling the
                // outcomes apart.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { responses = responseList },
                };
            }
            catch (Exception ex)
            {
                // Failure entries use id 1504 and the same prefix as the other directory enable
                // handlers.
                _eventLogger.Log("Error Enable AD Users command: " + ex.Message, EventLogEntryType.Error, 1504);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Returns one local account by "userId" as Values, with no try block, so service
        /// exceptions leave the handler.
        /// </summary>
        public SocketClientCallback GetLocalAccount(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();

            JObject commandParams = (JObject)data.GetValue("params");
            JToken value;

            // The key is read directly with TryGetValue rather than through CommandUtils, so the
            // raw token is cast to string below.
            commandParams.TryGetValue("userId", out value);

            // TryGetValue leaves the value null when "userId" is missing. The null id goes to the
            // service, and there is no try block here.
            IQPUser result = _localAccountService.GetUserById((string)value);
            // Whatever the service returns, including null, is sent with a Success status.
            response.Status = StatusType.Success;
            response.Payload = new ResponsePayload
            {
                Values = result,
                Status = StatusType.Success
            };


            return response;
        }

        /// <summary>
        /// Lists local accounts either by security groups or by page, filter text and included ids,
        /// returning the service's enumerable as Values.
        /// </summary>
        public SocketClientCallback GetLocalAccounts(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            try
            {
                JObject commandParams = (JObject)data.GetValue("params");
                // Both id lists are read for either query path, but only excludedIds reaches the
                // security group query.
                List<string> includedIds = _commandUtils.GetStringsFromParam(commandParams, "includedIds" );
                List<string> excludedIds = _commandUtils.GetStringsFromParam(commandParams, "excludedIds");
                // The page number is passed only to the paged GetAllUsers call below.
                int currentPage = _commandUtils.GetIntValueFromParam(commandParams, "currentPage");
                string filterText = _commandUtils.GetStringValueFromParam(commandParams, "filterText");
                List<string> securityGroups = _commandUtils.GetStringsFromParam(commandParams, "securityGroups");
                // "withStatus" is forwarded to whichever query runs.
                bool withStatus = _commandUtils.GetBooleanValueFromParam(commandParams, "withStatus");

                IEnumerable<IQPUser> usersResult = null;
                // When security groups are given, they decide the result. Paging, filter text and
                // included ids are then not passed.
                if (securityGroups.Any())
                {
                    // Excluded ids and the status flag still apply when security groups decide the
                    // result.
                    usersResult = _localAccountService.GetAllUsersFromSecurityGroups(securityGroups, excludedIds, withStatus);
                }
                else
                {
                    // Argument order is page, excluded ids, filter text, included ids, status
                    // flag; the directory query orders its lists differently.
                    usersResult = _localAccountService.GetAllUsers(currentPage, excludedIds, filterText, includedIds, withStatus);
                }

                // Only the payload Status is set on this path.
                response.Payload = new ResponsePayload
                {
                    Values = usersResult,
                    Status = StatusType.Success
                };
            }
            catch (Exception ex)
            {
                // A failure is answered with an empty array and Failed status inside the payload.
                _eventLogger.Log("Error on GetLocalAccounts command: " + ex.Message, EventLogEntryType.Error, 1521);
                // The outer Status is Error while the payload Status is Failed, the same pairing
                // GetUsers uses.
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Values = new string[] { },
                    Status = StatusType.Failed,
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Returns the local password policy wrapped under "localAccountPolicy", or an error
        /// payload with the exception message.
        /// </summary>
        public SocketClientCallback GetLocalPasswordPolicies()
        {
            SocketClientCallback response = new SocketClientCallback();

            try
            {
                // The local policy is wrapped under "localAccountPolicy" so the dashboard can tell
                // it apart from the domain policy.
                ILocalPasswordPolicy localPasswordPolicies = _localAccountService.GetLocalPasswordPolicies();
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Values = new { localAccountPolicy = localPasswordPolicies },
                    Status = StatusType.Success
                };
            }
            catch (Exception ex)
            {
                // Event id 1516 is shared with the domain policy query's failure entry.
                _eventLogger.Log("Error GetLocalPasswordPolicies command: " + ex.Message, EventLogEntryType.Error, 1516);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Error,
                    Values = new { },
                    Message = ex.Message
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Lists organisational units from the directory service and returns them as Values with a
        /// Success status.
        /// </summary>
        public SocketClientCallback GetOrganizationalUnits(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();

            // true is passed to the directory service, and exceptions are not caught in this
            // method.
            IEnumerable<OrganizatinalUnit> orgUnitsList = _adService.GetOrganizationalUnits(true);

            // There is no error path here, so a Success status is set whenever the directory call
            // returns.
            response.Status = StatusType.Success;
            response.Payload = new ResponsePayload
            {
                Values = orgUnitsList,
                Status = StatusType.Success
            };

            return response;
        }

        /// <summary>
        /// Reads the current domain policy and returns its name alongside the full policy object.
        /// </summary>
        public SocketClientCallback GetPasswordPolicies()
        {
            SocketClientCallback response = new SocketClientCallback();
            try
            {
                // The domain name is sent alongside the whole policy object, so the dashboard can
                // show it without reading inside the policy.
                CurrentDomainPolicy pwdPolicies = _domainService.GetCurrentDomainPolicy();
                // pwdPolicies.Name is read while building the payload; a null policy would throw
                // here and reach the catch below.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Values = new { domainName = pwdPolicies.Name, pwdPolicy = pwdPolicies },
                    Status = StatusType.Success
                };

            }
            catch (Exception ex)
            {
                // Failures are logged with event id 1516 and answered with the exception message.
                _eventLogger.Log("Error on GetPasswordPolicies command: " + ex.Message, EventLogEntryType.Error, 1516);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Error,
                    Values = new { },
                    Message = ex.Message
                };
                SentrySdk.CaptureException(ex);
            }
            return response;
        }

        /// <summary>
        /// Lists directory security groups, where the "isAdmin" flag selects whether default groups
        /// are excluded.
        /// </summary>
        public SocketClientCallback GetSecurityGroups(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();

            try
            {
                // Example: "isAdmin": true passes false to GetSecurityGroups; an absent or false
                // "isAdmin" passes true.
                JObject commandParams = (JObject)data.GetValue("params");
                
                // The flag is inverted. "isAdmin" true asks the directory service for the
                // non-admin set (false), and a missing or false "isAdmin" asks for true.
                bool excludeDefaultSecurityGroups = _commandUtils.GetBooleanValueFromParam(commandParams, "isAdmin") ? false : true;
                // The directory service's enumerable is returned unchanged as Values.
                IEnumerable<SecurityGroup> securityGroups = _adService.GetSecurityGroups(excludeDefaultSecurityGroups);

                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Values = securityGroups,
                    Status = StatusType.Success
                };
            }
            catch (Exception ex)
            {
                // This handler reports the exception in Error only and writes no event log entry.
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Error = new { error = ex.Message },
                    Status = StatusType.Error,
                    Values = new { },
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Serves both the synced and unsynced user commands; which users come back depends only on
        /// the params passed through.
        /// </summary>
        public SocketClientCallback GetUsers(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();

            try
            {
                JObject commandParams = (JObject)data.GetValue("params");
                // Seven filters are read: included, excluded and force-included ids, filter text,
                // OUs, security groups and the property calculation flag.
                List<string> includedIds = _commandUtils.GetStringsFromParam(commandParams, "includedIds");
                List<string> excludedIds = _commandUtils.GetStringsFromParam(commandParams, "excludedIds");
                string filterText = _commandUtils.GetStringValueFromParam(commandParams, "filterText");
                List<string> forceIncludeIds = _commandUtils.GetStringsFromParam(commandParams, "forceIncludeIds");
                List<string> ous = _commandUtils.GetStringsFromParam(commandParams, "ous");
                List<string> groups = _commandUtils.GetStringsFromParam(commandParams, "securityGroups");
                bool calculateProperties = _commandUtils.GetBooleanValueFromParam(commandParams, "calculateProperties");

                // Argument order is included ids, excluded ids, filter text, force-included ids,
                // OUs, groups, calculate flag.
                IEnumerable<IQPUser> usersResult = _adService.GetAllUsers(includedIds, excludedIds,filterText, forceIncludeIds, ous, groups, calculateProperties);

                // A null result from the directory service is sent as an empty array, so the
                // dashboard always receives a list.
                if (usersResult == null)
                {
                    response.Status = StatusType.Success;
                    response.Payload = new ResponsePayload
                    {
                        Values = new string[] { },
                        Status = StatusType.Success,
                    };
                }
                else
                {

                    // A non-null result, including an empty sequence, is returned as is.
                    response.Status = StatusType.Success;
                    response.Payload = new ResponsePayload
                    {
                        Values = usersResult,
                        Status = StatusType.Success
                    };

                }
            }
            catch (Exception ex)
            {
                // As with the local list, failures return an empty array with Failed status.
                _eventLogger.Log("Error GetUsers command:" + ex.Message, EventLogEntryType.Error, 1521);
                // The outer Status is Error while the payload Status is Failed, with an empty
                // array as Values.
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Values = new string[] { },
                    Status = StatusType.Failed,
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }
        /// <summary>
        /// Returns one directory user by "userId", optionally with calculated properties, and has
        /// no error handling of its own.
        /// </summary>
        public SocketClientCallback GetUser(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();

            JObject commandParams = (JObject)data.GetValue("params");
            // The id goes to the directory service without format checks.
            string userId = _commandUtils.GetStringValueFromParam(commandParams, "userId");
            bool calculateProperties = _commandUtils.GetBooleanValueFromParam(commandParams, "calculateProperties"); ;

            // No try block: a lookup exception leaves the handler instead of becoming an error
            // payload.
            IQPUser result = _adService.GetUserById(userId, calculateProperties);
            // The result is sent with a Success status even when it is null.
            response.Status = StatusType.Success;
            response.Payload = new ResponsePayload
            {
                Values = result,
                Status = StatusType.Success
            };


            return response;
        }

        /// <summary>
        /// Resets a batch of local account passwords, following the same flow as
        /// ChangeMultiPwdByAdmin but against the local account service.
        /// </summary>
        public SocketClientCallback ResetLocalPasswordsByAdmin(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            JObject commandParams = (JObject)data.GetValue("params");
            // The same reset type labels apply to local and directory resets.
            string resetType = _commandUtils.GetStringValueFromParam(commandParams, "resetType");
            // Same as the directory reset: parsing happens outside the try, so a bad "passwords"
            // value is not caught here.
            List<ResetPasswords> passwordsList = JsonConvert.DeserializeObject<List<ResetPasswords>>(_commandUtils.GetStringValueFromParam(commandParams, "passwords"));

            List<ResetPasswordResponse> success = new List<ResetPasswordResponse>();
            List<ResetPasswordResponse> failure = new List<ResetPasswordResponse>();
            StringBuilder successLogsBuilder = new StringBuilder();
            StringBuilder failureLogsBuilder = new StringBuilder();

            try
            {
                // Resolved first for the same reason: an unrecognised reset type aborts before any
                // local password changes.
                string resetMessage = AssignResetType(resetType); 

                // Results are split by their success flag exactly as in the directory reset.
                foreach (ResetPasswordResponse result in _localAccountService.ChangePasswordsByAdmin(passwordsList))
                {
                    if (result.success)
                    {
                        // Each success adds a blank line and a username line to the success
                        // builder.
                        success.Add(result);
                        successLogsBuilder.AppendLine();
                        successLogsBuilder.AppendLine($"Username: {result.username}");
                    }
                    else
                    {
                        failure.Add(result);
                        failureLogsBuilder.AppendLine();
                        // Same fallback as the directory reset: the id is logged when no username
                        // came back.
                        if (!string.IsNullOrEmpty(result.username))
                        {
                            failureLogsBuilder.AppendLine($"Username: {result.username}");
                        }
                        else
                        {
                            failureLogsBuilder.AppendLine($"Guid: {result.userId}");
                        }
                    }
                }

                if (successLogsBuilder.Length > 0)
                {
                    // Local and directory resets share event ids 1501 and 1502, so the label text
                    // is what tells the entries apart.
                    _eventLogger.Log(string.Format("{0} - Success\n{1}", resetMessage, successLogsBuilder), EventLogEntryType.Information, 1501);
                }

                if (failureLogsBuilder.Length > 0)
                {
                    _eventLogger.Log(string.Format("{0} - Failure\n{1}", resetMessage, failureLogsBuilder), EventLogEntryType.Warning, 1502);
                }

                // Success is reported for the batch as a whole; each entry's outcome is in
                // Updates.succeded or Updates.errors.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Values = new { },
                    Status = StatusType.Success,
                    Updates = new
                    {
                        succeded = success,
                        errors = failure
                    }
                };
            }
            catch (Exception ex)
            {
                // Unknown reset types and service exceptions both end here with event id 1502.
                _eventLogger.Log("Error ResetLocalPasswordsByAdmin command: " + ex.Message, EventLogEntryType.Error, 1502);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Error,
                    Values = new { error = ex.Message }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Maps the dashboard reset type to the event log label. It is called before any reset, so
        /// an unknown type cancels the batch.
        /// </summary>
        private string AssignResetType(string resetType)
        {

            // The empty initial value is never returned, because every path either assigns a label
            // or throws.
            var resetMessage = string.Empty;
            // Matching is exact and case-sensitive: "by_admin" is not "BY_ADMIN" and throws.
            switch (resetType)
            {
                // Example: "BY_ADMIN" makes a success entry begin "Web Dashboard manual password
                // reset - Success".
                case "BY_ADMIN":
                    resetMessage = "Web Dashboard manual password reset";
                    break;
                case "PASSWORD_ROTATION":
                    resetMessage = "On-demand Password Rotation";
                    break;
                case "SCHEDULED_PASSWORD_ROTATION":
                    resetMessage = "Scheduled Password Rotation";
                    break;
                case "ENABLE_JIT_ACCOUNT":
                    resetMessage = "Enable JIT Account password reset";
                    break;
                // With the trailing space, a success entry begins "Expire JIT Account password
                // reset  - Success", with two spaces before the dash.
                case "EXPIRE_JIT_ACCOUNT":
                    // The trailing space is part of the logged text, and it appears before " -
                    // Success" or " - Failure" in the event message.
                    resetMessage = "Expire JIT Account password reset ";
                    break;
                case "BY_END_USER":
                    resetMessage = "End User password reset";
                    break;
                case "BY_PASSWORD_FILTER":
                    resetMessage = "PasswordFilter password reset";
                    break;
                // The webhook reset type gets its own label so those resets can be told apart in
                // the log.
                case "BY_ITGLUE_WEBHOOK":
                    resetMessage = "IT GLUE password reset";
                    break;
                default:
                    // Any reset type outside the listed values is rejected. Callers rely on this
                    // to stop the batch before work starts.
                    throw new Exception($"Unkown Password reset");
            }

            // The label is used only as the prefix of the success and failure event messages.
            return resetMessage;
        }

        /// <summary>
        /// Logs the restart request, asks the task helper to restart the agent service, and then
        /// builds an empty success payload.
        /// </summary>
        public SocketClientCallback RestartService()
        {
            SocketClientCallback response = new SocketClientCallback();
            // The entry is written before the restart call so it is recorded even if the service
            // stops immediately.
            _eventLogger.Log("Service restart command received, service will restart now", EventLogEntryType.Information, 1517);


            // The restart is requested before the response is built, so the reply may not reach
            // the dashboard if the service stops first.
            _taskHelper.RestartAgentService();

            // Only the payload Status is set; the top-level Status is left as the new callback has
            // it.
            response.Payload = new ResponsePayload
            {
                Values = new { },
                Status = StatusType.Success
            };

            return response;
        }

        /// <summary>
        /// Unlocks a local account and logs the name returned by the service. Any failure becomes
        /// an error payload and a 1506 event.
        /// </summary>
        public SocketClientCallback UnlockLocalAccount(JObject data)
        {

            JObject commandParams = (JObject)data.GetValue("params");

            SocketClientCallback response = new SocketClientCallback();
            // "userId" is read outside the try block, before the unlock call.
            string userId = _commandUtils.GetStringValueFromParam(commandParams, "userId");

            try
            {
                // The local unlock is always logged as a dashboard action, with no self-serve
                // branch.
                UnlockAccount unlockResult = _localAccountService.UnlockUserAccount(userId);

                string logMessage = $"Web Dashboard account unlock - Success" +
                                    $"\n\nUsername: {unlockResult.SamAccountName}";

                // Local unlocks share event id 1505 with directory unlocks.
                _eventLogger.Log(logMessage, EventLogEntryType.Information, 1505);
                    
                // Success means the unlock call returned; the reply carries no account data.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { }
                };
            }
            catch (Exception ex)
            {
                // Failures use event id 1506, the same as directory unlock failures.
                _eventLogger.Log("Error UnlockLocalAccount command: " + ex.Message, EventLogEntryType.Error, 1506);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Unlocks one directory account, logs a success entry whose wording depends on "byAdmin",
        /// and answers with an empty payload.
        /// </summary>
        public SocketClientCallback UnlockUser(JObject data)
        {
            JObject commandParams = (JObject)data.GetValue("params");

            SocketClientCallback response = new SocketClientCallback();
            // "byAdmin" decides whether the unlock is logged as a dashboard action or a self-serve
            // action.
            string inAppOrigin = _commandUtils.GetBooleanValueFromParam(commandParams, "byAdmin") ? "Web Dashboard account unlock" : "Self-serve account unlock";
            // The id is passed to the directory service unchanged.
            string userId = _commandUtils.GetStringValueFromParam(commandParams, "userId");
            

            try
            {
                // The event uses the account name returned by the service, not the id from params.
                UnlockAccount unlockResult = _adService.UnlockUserAccount(userId);

                string logMessage = $"{inAppOrigin} - Success" +
                                    $"\n\nUsername: {unlockResult.SamAccountName}";

                // Example: "byAdmin": false with account "svc01" logs "Self-serve account unlock -
                // Success", a blank line, then "Username: svc01".
                _eventLogger.Log(logMessage, EventLogEntryType.Information, 1505);


                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { }
                };
            }
            catch (Exception ex)
            {
                // Failures use event id 1506 and include the exception message.
                _eventLogger.Log("Error UnlockUser command: " + ex.Message, EventLogEntryType.Error, 1506);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Forces the agent update task and reports whether the call returned without throwing.
        /// </summary>
        public SocketClientCallback UpdateAgent()
        {
            SocketClientCallback response = new SocketClientCallback();

            try
            {
                // Both event entries use id 9999. The second is written only if the update task
                // call returns without throwing.
                _eventLogger.Log("Force check updates for server agent", EventLogEntryType.Information, 9999);
                // The update task runs synchronously within this handler; the reply is built only
                // after it returns.
                _taskHelper.ForceUpdateTask();
                
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Message = "Agent update task has been run",
                    Status = StatusType.Success
                };
                // This second 9999 entry is written after the payload is built, so both entries
                // mark a completed call.
                _eventLogger.Log("Agent update task has been run", EventLogEntryType.Information, 9999);
            }
            catch (Exception ex)
            {
                // Failures also use id 9999, so the entry type is what separates errors from the
                // two progress entries.
                _eventLogger.Log("Error UpdateAgent command: " + ex.Message, EventLogEntryType.Error, 9999);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Applies the password policy fields present in params to the domain policy, logging each
        /// change made, and answers with the bare status.
        /// </summary>
        public SocketClientCallback UpdatePasswordPolicies(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            // The same label prefixes both the success entry and the failure entry, both with
            // event id 1511.
            string operation = "Telmevo enforced AD / O365 Matched Account Password Policy requirements";

            try
            {
                // Params are read inside the try, so a missing params object is reported as an
                // error instead of escaping.
                JObject commandParams = (JObject)data.GetValue("params");

                JToken minPasswordLength;
                // Each policy key is read with TryGetValue, leaving the token null when the key is
                // absent.
                commandParams.TryGetValue("minPasswordLength", out minPasswordLength);

                JToken passwordProperties;
                commandParams.TryGetValue("passwordProperties", out passwordProperties);


                JToken lockoutThreshold;
                commandParams.TryGetValue("lockoutThreshold", out lockoutThreshold);

                JToken passwordHistoryLength;
                commandParams.TryGetValue("passwordHistoryLength", out passwordHistoryLength);

                // A fresh policy object is built per command; nothing from the current domain
                // policy is read first.
                var pwdPolicy = new DomainPasswordPolicy();
                StringBuilder logMessageBuilder = new StringBuilder();

                // Only the fields present in params are set on the policy object. Absent keys keep
                // the DomainPasswordPolicy defaults.
                if (minPasswordLength != null)
                {
                    // Example: "minPasswordLength": 12 adds "Minimum password length updated to
                    // 12" and sets MinPasswordLength to 12.
                    logMessageBuilder.AppendLine($"Minimum password length updated to {minPasswordLength}");
                    // The explicit int cast throws on a non-integer token. Because that happens
                    // before UpdateDomainPolicies, a bad value leaves the policy unchanged.
                    pwdPolicy.MinPasswordLength = (int)minPasswordLength;
                }

                if (passwordProperties != null)
                {
                    logMessageBuilder.AppendLine($"Password complexity updated to {passwordProperties}");
                    // Complexity is passed through as the token's string form, with no parsing
                    // here.
                    pwdPolicy.PasswordProperties = passwordProperties.ToString();
                }

                if (lockoutThreshold != null)
                {
                    logMessageBuilder.AppendLine($"Account lockout threshold updated to {lockoutThreshold}");
                    // Lockout threshold and history length use the same int cast, so either one
                    // can throw before the update is sent.
                    pwdPolicy.LockoutThreshold = (int)lockoutThreshold;
                }

                if (passwordHistoryLength != null)
                {
                    logMessageBuilder.AppendLine($"Password history length updated to {passwordHistoryLength}");
                    pwdPolicy.PasswordHistoryLength = (int)passwordHistoryLength;
                }

                // The update runs only after all present fields were parsed, so the log below is
                // written only for policies that were sent.
                _domainService.UpdateDomainPolicies(pwdPolicy);

                // With no policy keys present, the default policy object is still sent and the
                // entry contains only the label followed by an empty line.
                _eventLogger.Log($"{operation}: \n{logMessageBuilder}", EventLogEntryType.Information, 1511);

                

                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success
                };
            }
            catch (Exception ex)
            {
                // The failure log carries only the operation text. The exception message goes to
                // the response and Sentry.
                _eventLogger.Log(operation + " - Failed", EventLogEntryType.Error, 1511);
                // The reply carries the exception message; the event entry does not.
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Error,
                    Message = ex.Message
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Resolves missing usernames by GUID, updates the local resources that use the given
        /// passwords, then reports succeeded ids, errors per id and the raw per-resource results.
        /// </summary>
        public SocketClientCallback UpdateServiceAccounts(JObject data)
        {
            SocketClientCallback socketClientCallback = new SocketClientCallback();
            try
            {
                JObject commandParams = (JObject)data.GetValue("params");
                // The domain is passed unchanged to the local resource update.
                string domain = _commandUtils.GetStringValueFromParam(commandParams, "domain");
                // Unlike the batch resets, deserialization runs inside the try block here, so
                // malformed "passwords" JSON becomes an error reply.
                List<ResetPasswords> passwordsList = JsonConvert.DeserializeObject<List<ResetPasswords>>(_commandUtils.GetStringValueFromParam(commandParams, "passwords"));

                // Only credentials with a known username are collected here; this is the list the
                // resource update receives.
                List<ResetPasswords> credentials = new List<ResetPasswords>();
                List<string> success = new List<string>();
                // Error entries pair a userId with a message, and their userIds later decide which
                // credentials count as succeeded.
                List<ResetPasswordError> errors = new List<ResetPasswordError>();

                // Entries are checked in order, and a username found by lookup is written back
                // onto the same credential object.
                for (int i = 0; i < passwordsList.Count; i++)
                {
                    ResetPasswords credential = passwordsList[i];
                    // A credential without a username must have a GUID userId, and the name is
                    // looked up in the directory. A non-GUID userId is only logged as a warning,
                    // with no error entry.
                    if (credential.username.IsNullOrEmpty())
                    {
                        // Only a userId that parses as a GUID triggers the directory lookup.
                        if (Guid.TryParse(credential.userId, out Guid userGuid))
                        {
                            try
                            {
                                // The lookup passes true as the second argument. An empty
                                // SamAccountName is turned into an exception so it takes the same
                                // error path as a failed lookup.
                                credential.username = _adService.GetUserById(credential.userId, true).SamAccountName;
                                if (string.IsNullOrEmpty(credential.username))
                                {
                                    throw new Exception("Unable to get username");
                                }

                                credentials.Add(credential);
                            }
                            catch (Exception getUserError)
                            {
                                // The error text is fixed, while the full exception goes to the
                                // event log as a warning.
                                errors.Add(new ResetPasswordError(credential.userId, "Unable to get username"));
                                _eventLogger.Log("Unable to get username for userId " + credential.userId + ": " + getUserError.ToString(),
                                    EventLogEntryType.Warning, 9994);
                            }
                        }
                        else
                        {
                            // Such entries are dropped silently from the reply: they are neither
                            // in credentials nor in errors.
                            _eventLogger.Log("Invalid service account userId received: " + credential.userId,
                                EventLogEntryType.Warning, 9994);
                        }
                    }
                    else
                    {
                        // A credential that already has a username is passed through without a
                        // directory lookup.
                        credentials.Add(credential);
                    }
                }


                // Only the cleaned list is handed to the local resource update: entries that failed
                // the username lookup and invalid userIds are left out.
                List<ServiceAccountsUpdateResults> processResult = _taskHelper.UpdateLocalResources(domain, credentials);
                // One result per local resource is reported; a credential may match several
                // resources.
                for (int i = 0; i < processResult.Count; i++)
                {
                    ServiceAccountsUpdateResults result = processResult[i];
                    if (result.Success)
                    {
                        // Example: a successful resource of type "Service" named "App1" logs
                        // "Service - App1 - Password update: Success" as Information 9997.
                        _eventLogger.Log(result.Resource.ServiceAccountResourceType + " - " + result.Resource.ServiceAccountResourceName + " - Password update: Success",
                            EventLogEntryType.Information, 9997);
                    }
                    else if (!errors.Exists(err => err.userId == result.Credentials?.userId))
                    {
                        // A failed resource whose credentials are null is recorded with a null
                        // userId.
                        errors.Add(new ResetPasswordError(result.Credentials?.userId, result.GetError()));
                    }
                }

                // A credential counts as succeeded when no error entry carries its userId.
                success.AddRange(credentials.FindAll(pw => !errors.Exists(err => err.userId == pw.userId)).Select(pw => pw.userId));
                // This entry is written whenever the loop completes, even when some credentials
                // failed.
                _eventLogger.Log("UpdateServiceAccounts processed successfully.", EventLogEntryType.Information, 9997);

                socketClientCallback.Status = StatusType.Success;
                // Example: credentials A and B where B has a failing resource give succeded [A]
                // and errors [B], plus the raw results in extendedResults.
                socketClientCallback.Payload = new ResponsePayload
                {
                    Values = new
                    {
                        succeded = success,
                        errors = errors,
                        extendedResults = processResult
                    },
                    Status = StatusType.Success
                };

            }
            catch (Exception ex)
            {
                // Failures are reported through Error and Sentry only, with no event log entry.
                socketClientCallback.Status = StatusType.Error;
                socketClientCallback.Payload = new ResponsePayload
                {
                    Status = StatusType.Error,
                    Error = ex.Message
                };
                SentrySdk.CaptureException(ex);
            }

            return socketClientCallback;
        }


        /// <summary>
        /// Returns the directory users whose passwords expire within the interval, with no error
        /// handling of its own.
        /// </summary>
        public SocketClientCallback GetUsersByDaysToExpire(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();

            JObject commandParams = (JObject)data.GetValue("params");
            JToken value;

            // The key is read with TryGetValue, so a missing key leaves the token null.
            commandParams.TryGetValue("intervalDays", out value);
            // Defaults to 10 days when "intervalDays" is absent. A value that cannot convert to
            // int throws, and this method has no try, so the exception leaves the handler.
            int intervalDays = value == null ? 10 : (int)value;

            // Example: "intervalDays": 30 passes 30; with no key, 10 is passed.
            UserPasswordExpirationResponse result = _adService.GetUsersByDaysToExpire(intervalDays);

            // Success is reported whenever the directory call returns.
            response.Status = StatusType.Success;
            response.Payload = new ResponsePayload
            {
                Values = result,
                Status = StatusType.Success
            };

            return response;
        }

        /// <summary>
        /// The local-account version of the expiry query, using the same key and default.
        /// </summary>
        public SocketClientCallback GetUsersByDaysToExpireLocalAccounts(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();

            JObject commandParams = (JObject)data.GetValue("params");
            JToken value;

            commandParams.TryGetValue("intervalDays", out value);
            // Same rule as the directory version: 10 days by default, and the cast throws on a
            // non-integer value.
            int intervalDays = value == null ? 10 : (int)value;

            // The local account service returns the same response type as the directory query.
            UserPasswordExpirationResponse result = _localAccountService.GetUsersByDaysToExpire(intervalDays);

            response.Status = StatusType.Success;
            response.Payload = new ResponsePayload
            {
                Values = result,
                Status = StatusType.Success
            };

            return response;
        }

        /// <summary>
        /// The server's acknowledgements need no work from the agent.
        /// </summary>
        public bool Ack()
        {
            // Returns true without reading anything, so acknowledgements cannot fail.
            return true;
        }

        /// <summary>
        /// Runs the directory sync and answers with a status that matches its boolean result; there
        /// is no try block here.
        /// </summary>
        SocketClientCallback LaunchADSync()
        {
            SocketClientCallback response = new SocketClientCallback();

            // The sync outcome is recorded in the event log and is the reply's status.
            response.Status = LaunchADConnectSync() ? StatusType.Success : StatusType.Error;

            // The payload Status is copied from the top-level Status, so both always agree.
            response.Payload = new ResponsePayload
            {
                Status = response.Status,
                Values = new { },
            };

            return response;
        }

        /// <summary>
        /// Runs a directory sync through the helper, logs its outcome and returns whether it
        /// succeeded; exceptions from the helper are not caught here.
        /// </summary>
        public bool LaunchADConnectSync()
        {
            // The helper is disposed as soon as the sync call returns.
            using (ADConnectHelper.ADConnectHelper adConnectHelper = new ADConnectHelper.ADConnectHelper())
            {
                // The returned status carries both the success flag and the error message that is
                // logged on failure.
                ADConnectTaskStatus res = adConnectHelper.RunADSync();

                if (res.Success)
                {
                    // Success and failure use separate ids, 60001 and 60002.
                    _eventLogger.Log("AD Connect sync forced successfully", EventLogEntryType.Information, 60001);
                }
                else
                {
                    _eventLogger.Log("AD Connect sync failed: " + res.ErrorMessage, EventLogEntryType.Warning, 60002);
                }

                return res.Success;
            }
        }

        /// <summary>
        /// Starts application profiling when a profile service exists, reporting success or the
        /// exception details.
        /// </summary>
        SocketClientCallback StartProfiling()
        {
            SocketClientCallback response = new SocketClientCallback();

            // A null profile service means this agent was built without profiling support, and the
            // command is answered as unsupported.
            if (_profileService == null)
            {
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = "Unsupported command",
                    Status = StatusType.Error
                };

                return response;
            }

            try
            {
                // Configuration is initialised on every start, before profiling begins.
                _profileService.InitConfiguration();
                // Profiling starts only after InitConfiguration returns; if it throws,
                // StartProfiling is not called.
                _profileService.StartProfiling();
                    
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = "Profiling Started"
                };

            }
            catch (Exception ex)
            {
                // Event id 60002 is shared with the sync failure and the other profiling and log
                // upload failures.
                _eventLogger.Log("Starting profiling error: " + ex.Message, EventLogEntryType.Warning, 60002);

                response.Status = StatusType.Error;

                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Error,
                    Values = "Starting profiling failed.",
                    Error = ex.Message + " / StackTrace: " + ex.StackTrace
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Stops profiling, zips the snapshot and uploads it, answering with success or the
        /// exception message.
        /// </summary>
        async Task<SocketClientCallback> StopProfilingAsync()
        {
            SocketClientCallback response = new SocketClientCallback();

            // Same availability check as StartProfiling. Without a profile service, no stop, zip
            // or upload is attempted.
            if (_profileService == null)
            {
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = "Unsupported command",
                    Status = StatusType.Error
                };

                return response;
            }

            try
            {
                // Profiling has to stop before the snapshot is zipped, and the zip path returned
                // is what gets uploaded.
                _profileService.StopProfiling();
                // The zip path returned here is the only link between zipping and upload.
                string profileZipFile = _profileService.CreateSnapshotZipFile();
                await _profileService.UploadSnapshotAsync(profileZipFile);

                // Success is set only after the upload finishes.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = "Upload completed."
                };
            }
            catch (Exception ex)
            {
                // Any of the three steps can fail into this path, and the message does not say
                // which one.
                _eventLogger.Log("Stop profiling error: " + ex.Message, EventLogEntryType.Warning, 60002);

                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Error,
                    Values = "Upload completed.",
                    Error = ex.Message
                };

                SentrySdk.CaptureException(ex);
            }


            return response;
        }

        /// <summary>
        /// Uploads the agent's event file through the upload helper and reports the outcome.
        /// </summary>
        async Task<SocketClientCallback> GetAgentLogs()
        {
            SocketClientCallback response = new SocketClientCallback();
            // The upload helper is created before the availability check, so it exists even when
            // the command is refused.
            UploadAgentEvent uploadAgentEvent = new UploadAgentEvent();

            // Log upload is gated on the profile service too, even though the upload itself uses
            // the API client and agent id.
            if (_profileService == null)
            {
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = "Unsupported command",
                    Status = StatusType.Error
                };

                return response;
            }

            try
            {
                // QpUniqueAgentId is used here, not the AgentId compared in OnHandleCommand.
                await uploadAgentEvent.UploadEventFileAsync(_fenvoDex, _configuration.QpUniqueAgentId);

                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = "Upload completed."
                };
            }
            catch (Exception ex)
            {
                // Upload failures are logged as warnings with the shared id 60002.
                _eventLogger.Log("Get Agent Logs error: " + ex.Message, EventLogEntryType.Warning, 60002);

                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Error,
                    Values = "Upload completed.",
                    Error = ex.Message
                };

                SentrySdk.CaptureException(ex);
            }


            return response;
        }

        /// <summary>
        /// Creates a directory JIT account in one privileged group, returning the created user
        /// under Values.user.
        /// </summary>
        public SocketClientCallback CreateJITAccount(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            JObject commandParams = (JObject)data.GetValue("params");
            string username = _commandUtils.GetStringValueFromParam(commandParams, "username");
            string password = _commandUtils.GetStringValueFromParam(commandParams, "password");
            string displayName = _commandUtils.GetStringValueFromParam(commandParams, "displayName");
            string group = _commandUtils.GetStringValueFromParam(commandParams, "privilegedGroup");
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");
            // Holds whichever exception was caught so Sentry is called once, after both catch
            // blocks.
            Exception exceptionToReport = null;
            try
            {

                // Argument order is username, display name, password, group, expiry, which differs
                // from the order the params are read.
                IQPUser result = _adService.CreateUser(username, displayName, password, group, expirationInMinutes);
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { user = result }
                };

                // The creation event records the requested username, not a name read back from the
                // result.
                _eventLogger.Log($"Just-In-Time Account Created" +
                                      $"\n\nUsername: {username}", EventLogEntryType.Information, 4003);

            }
            catch (JitException ex)
            {
                // A JitException's message is logged on its own, while other exceptions get the
                // JitCreationError prefix; both use id 1519.
                _eventLogger.Log(ex.Message, EventLogEntryType.Error, 1519);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                exceptionToReport = ex;
            }
            catch (Exception ex)
            {
                _eventLogger.Log(ErrorMessages.JitCreationError + " " + ex.Message, EventLogEntryType.Error, 1519);
                // Both catch paths build the same error payload, so the caller cannot tell them
                // apart by shape.
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                exceptionToReport = ex;

            }

            // Sentry reporting is done once after both catch blocks, whichever exception type was
            // caught.
            if (exceptionToReport != null)
            {
                SentrySdk.CaptureException(exceptionToReport);
            }

            return response;
        }

        /// <summary>
        /// Creates a directory JIT account in several privileged groups, with the same reply and
        /// logging as CreateJITAccount.
        /// </summary>
        public SocketClientCallback CreateMultiGroupJITADAccount(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            JObject commandParams = (JObject)data.GetValue("params");
            string username = _commandUtils.GetStringValueFromParam(commandParams, "username");
            string password = _commandUtils.GetStringValueFromParam(commandParams, "password");
            string displayName = _commandUtils.GetStringValueFromParam(commandParams, "displayName");
            // The group list comes from "privilegedGroup" read as a list.
            List<string> groups = _commandUtils.GetStringsFromParam(commandParams, "privilegedGroup");
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");
            Exception exceptionToReport = null;
            try
            {

                // The multi-group creation method receives all groups in one call.
                IQPUser result = _adService.CreateUserWithMultiGroup(username, displayName, password, groups, expirationInMinutes);
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { user = result }
                };

                _eventLogger.Log($"Just-In-Time Account Created" +
                                      $"\n\nUsername: {username}", EventLogEntryType.Information, 4003);

            }
            catch (JitException ex)
            {
                // JitException messages are logged without a prefix, matching the single-group
                // handler.
                _eventLogger.Log(ex.Message, EventLogEntryType.Error, 1519);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                exceptionToReport = ex;
            }
            catch (Exception ex)
            {
                // Other exceptions use the directory JIT creation prefix and id 1519.
                _eventLogger.Log(ErrorMessages.JitCreationError + " " + ex.Message, EventLogEntryType.Error, 1519);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                exceptionToReport = ex;

            }

            if (exceptionToReport != null)
            {
                SentrySdk.CaptureException(exceptionToReport);
            }

            return response;
        }

        /// <summary>
        /// Creates a directory JIT account with groups given as SIDs, otherwise matching the
        /// name-based creation handlers.
        /// </summary>
        public SocketClientCallback CreateMultiGroupJITADAccountSIDs(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            JObject commandParams = (JObject)data.GetValue("params");
            string username = _commandUtils.GetStringValueFromParam(commandParams, "username");
            string password = _commandUtils.GetStringValueFromParam(commandParams, "password");
            string displayName = _commandUtils.GetStringValueFromParam(commandParams, "displayName");
            // SIDs are read from "privilegedGroupSIDs" and passed through without mapping.
            List<string> groups = _commandUtils.GetStringsFromParam(commandParams, "privilegedGroupSIDs");
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");
            Exception exceptionToReport = null;
            try
            {

                IQPUser result = _adService.CreateUserWithMultiGroupSIDs(username, displayName, password, groups, expirationInMinutes);
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { user = result }
                };

                // The success entry names only the account; the groups are not logged.
                _eventLogger.Log($"Just-In-Time Account Created" +
                                      $"\n\nUsername: {username}", EventLogEntryType.Information, 4003);

            }
            catch (JitException ex)
            {
                _eventLogger.Log(ex.Message, EventLogEntryType.Error, 1519);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                exceptionToReport = ex;
            }
            catch (Exception ex)
            {
                // Failures use the same prefix and id as the name-based directory creation.
                _eventLogger.Log(ErrorMessages.JitCreationError + " " + ex.Message, EventLogEntryType.Error, 1519);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                exceptionToReport = ex;

            }

            if (exceptionToReport != null)
            {
                SentrySdk.CaptureException(exceptionToReport);
            }

            return response;
        }

        /// <summary>
        /// Creates a local JIT account in one privileged group, returning the created user under
        /// Values.user.
        /// </summary>
        public SocketClientCallback CreateJITLocalAccount(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            JObject commandParams = (JObject)data.GetValue("params");
            string username = _commandUtils.GetStringValueFromParam(commandParams, "username");
            string password = _commandUtils.GetStringValueFromParam(commandParams, "password");
            string displayName = _commandUtils.GetStringValueFromParam(commandParams, "displayName");
            string group = _commandUtils.GetStringValueFromParam(commandParams, "privilegedGroup");
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");
            Exception exceptionToReport = null;
            try
            {
                // The local account service takes the same argument order as the directory
                // creation call.
                IQPUser result = _localAccountService.CreateUser(username, displayName, password, group, expirationInMinutes);
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { user = result }
                };

                // Local and directory creations share event id 4003 and the same message text.
                _eventLogger.Log($"Just-In-Time Account Created" +
                                      $"\n\nUsername: {username}", EventLogEntryType.Information, 4003);

            }
            catch (JitException ex)
            {
                _eventLogger.Log(ex.Message, EventLogEntryType.Error, 1519);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };
                exceptionToReport = ex;
            }
            catch (Exception ex)
            {
                // Non-JIT exceptions here use JitLocalCreationError, the local counterpart of the
                // directory prefix.
                _eventLogger.Log(ErrorMessages.JitLocalCreationError + " " + ex.Message, EventLogEntryType.Error, 1519);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                exceptionToReport = ex;

            }
            if (exceptionToReport != null)
            {
                SentrySdk.CaptureException(exceptionToReport);
            }
            return response;
        }

        /// <summary>
        /// Creates a local JIT account in several privileged groups, mirroring
        /// CreateMultiGroupJITADAccount against the local account service.
        /// </summary>
        public SocketClientCallback CreateMultiGroupJITLocalAccount(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            JObject commandParams = (JObject)data.GetValue("params");
            string username = _commandUtils.GetStringValueFromParam(commandParams, "username");
            string password = _commandUtils.GetStringValueFromParam(commandParams, "password");
            string displayName = _commandUtils.GetStringValueFromParam(commandParams, "displayName");
            // Groups are read as a list from "privilegedGroup".
            List<string> groups = _commandUtils.GetStringsFromParam(commandParams, "privilegedGroup");
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");
            Exception exceptionToReport = null;
            try
            {
                // All groups go to the local account service in one call.
                IQPUser result = _localAccountService.CreateUserWithMultiGroup(username, displayName, password, groups, expirationInMinutes);
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { user = result }
                };

                _eventLogger.Log($"Just-In-Time Account Created" +
                                      $"\n\nUsername: {username}", EventLogEntryType.Information, 4003);

            }
            catch (JitException ex)
            {
                _eventLogger.Log(ex.Message, EventLogEntryType.Error, 1519);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };
                exceptionToReport = ex;
            }
            catch (Exception ex)
            {
                // The local creation prefix and id 1519 are used for unexpected exceptions.
                _eventLogger.Log(ErrorMessages.JitLocalCreationError + " " + ex.Message, EventLogEntryType.Error, 1519);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                exceptionToReport = ex;

            }
            if (exceptionToReport != null)
            {
                SentrySdk.CaptureException(exceptionToReport);
            }
            return response;
        }

        /// <summary>
        /// Creates a local JIT account with groups given as SIDs, mirroring the directory SID
        /// handler.
        /// </summary>
        public SocketClientCallback CreateMultiGroupJITLocalAccountSIDs(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            JObject commandParams = (JObject)data.GetValue("params");
            string username = _commandUtils.GetStringValueFromParam(commandParams, "username");
            string password = _commandUtils.GetStringValueFromParam(commandParams, "password");
            string displayName = _commandUtils.GetStringValueFromParam(commandParams, "displayName");
            // SIDs are read from "privilegedGroupSIDs"; no mapping to names is applied in this
            // handler.
            List<string> groups = _commandUtils.GetStringsFromParam(commandParams, "privilegedGroupSIDs");
            int expirationInMinutes = _commandUtils.GetIntValueFromParam(commandParams, "expirationInMinutes");
            Exception exceptionToReport = null;
            try
            {
                // The SID list reaches the local account service unchanged.
                IQPUser result = _localAccountService.CreateUserWithMultiGroupSIDs(username, displayName, password, groups, expirationInMinutes);
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { user = result }
                };

                _eventLogger.Log($"Just-In-Time Account Created" +
                                      $"\n\nUsername: {username}", EventLogEntryType.Information, 4003);

            }
            catch (JitException ex)
            {
                _eventLogger.Log(ex.Message, EventLogEntryType.Error, 1519);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };
                exceptionToReport = ex;
            }
            catch (Exception ex)
            {
                // Failures share the local creation prefix and id 1519 with the other local
                // creation handlers.
                _eventLogger.Log(ErrorMessages.JitLocalCreationError + " " + ex.Message, EventLogEntryType.Error, 1519);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                exceptionToReport = ex;

            }
            if (exceptionToReport != null)
            {
                SentrySdk.CaptureException(exceptionToReport);
            }
            return response;
        }

        /// <summary>
        /// Validates a username and password against a domain through the WCF service, logging a
        /// cached credential update on success.
        /// </summary>
        public SocketClientCallback ValidateUserCredentials(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            try
            {
                JObject commandParams = (JObject)data.GetValue("params");
                // Params are read in the order domain, username, password, while the WCF call
                // takes username, password, domain.
                string domain = _commandUtils.GetStringValueFromParam(commandParams, "domain");
                string username = _commandUtils.GetStringValueFromParam(commandParams, "username");
                string password = _commandUtils.GetStringValueFromParam(commandParams, "password");

                // The domain, username and password are passed to the WCF service exactly as
                // received.
                ValidateCredentialsResponse result = _wcfService.ValidateCredentials(username, password, domain);

                // The service's own Message goes into the payload Error field on both branches.
                if (result.Success)
                {
                    // On success only the payload Status is set, and Message is the fixed text
                    // "Success".
                    response.Payload = new ResponsePayload
                    {
                        Values = new { },
                        Status = StatusType.Success,
                        Message = "Success",
                        Error = result.Message
                    };

                    // A successful validation is logged as a cached credential update for this
                    // machine's name.
                    _eventLogger.Log("Cached Credentials Updated" +
                    "\nUsername: " + username +
                    "\nComputer Name: " + System.Environment.MachineName, EventLogEntryType.Information, 4002);
                }
                else
                {
                    // A failed validation sets both statuses to Error with the fixed Message
                    // "Failed".
                    response.Status = StatusType.Error;
                    response.Payload = new ResponsePayload
                    {
                        Values = new { },
                        Status = StatusType.Error,
                        Message = "Failed",
                        Error = result.Message
                    };

                    // Failed validations and exceptions share event id 4001.
                    _eventLogger.Log("Error: " + result.Message, EventLogEntryType.Error, 4001);
                }

                // The reply is returned from inside the try, so nothing after the catch runs.
                return response;
            }
            catch (Exception ex)
            {
                // The response message includes the stack trace, source and data. The event log
                // gets only a fixed failure text.
                var message = $"message: {ex.Message} \n stacktrace: {ex.StackTrace} \n data: {ex.Data} \n source: {ex.Source}";
                // The exception is not sent to Sentry on this path; it appears only in the reply.
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Values = new { },
                    Status = StatusType.Error,
                    Message = message,
                    Error = ex.Message
                };

                _eventLogger.Log("Update Cached credential - Failed",
                    EventLogEntryType.Error, 4001);

                return response;
            }
        }

        /// <summary>
        /// Deletes a directory JIT account. When the recycle bin is on, the account is first given
        /// a random password and disabled, and any failure stops before deletion.
        /// </summary>
        SocketClientCallback DeleteJITAccount(JObject data)
        {

            // All work, including reading params, happens inside the try, so any unexpected
            // exception becomes an error reply with id 1520.
            SocketClientCallback response = new SocketClientCallback();
            try
            {
                JObject commandParams = (JObject)data.GetValue("params");
                // The same id drives the password reset, the disable step and the deletion.
                string userId = _commandUtils.GetStringValueFromParam(commandParams, "userId");

            
                // Assigned only by the deletion call below; the early returns never read it.
                string username;
                // The password reset and disable steps run only when the recycle bin is enabled.
                // With it disabled, the account goes straight to deletion.
                if (_adService.IsRecycleBinEnabled())
                {
                    // The account gets a fresh random 20-character password before deletion, so
                    // any object kept in the recycle bin no longer has the password it was used
                    // with.
                    var password = PasswordGenerator.GeneratePassword(20);
                    // The reset reuses the batch admin reset with a single entry for this account.
                    var resetOperation = new List<ResetPasswords> { new ResetPasswords { userId = userId, password = password } };
                    // Only failed results are kept, and their usernames become the text of the
                    // error.
                    string[] failedResetUsers = _adService.ChangePasswordsByAdmin(resetOperation)
                        .Where(r => !r.success)
                        .Select(r => r.username)
                        .ToArray();
                    // If the reset fails, the method returns an error and stops. The account is
                    // neither disabled nor deleted.
                    if (failedResetUsers.Any())
                    {
                        var failedNames = string.Join(", ", failedResetUsers);
                        _eventLogger.Log($"Error resetting password for JIT account prior deletion: {failedNames}",
                            EventLogEntryType.Error, 1538);
                        // A message, not an exception, is sent to Sentry, because no exception was
                        // thrown here.
                        SentrySdk.CaptureMessage($"Error resetting password for JIT account prior deletion: {failedNames}");
                        response.Status = StatusType.Error;
                        response.Payload = new ResponsePayload
                        {
                            Message = $"Error resetting password for JIT account prior deletion: {failedNames}",
                            Status = StatusType.Error,
                            Values = new { }
                        };

                        return response;
                    }
                    // The disable step targets only this account.
                    var userIds = new List<string> {userId};
                    var disabledGroups = new List<string>();
                    // An empty group list is passed, so the disable call gets no privileged groups
                    // to apply.
                    var userDisableResults = _adService.SetUsersEnabledWithMultiGroup(userIds, false, disabledGroups);
                    string[] failedDisableUsers = userDisableResults
                        .Where(r => !r.Success)
                        .Select(r => r.SamAccountName)
                        .ToArray();
                    // If the disable fails, the method also returns before DeleteJITUser, so
                    // deletion only happens after both preparatory steps succeed.
                    if (failedDisableUsers.Any())
                    {
                        var failedNames = string.Join(", ", failedDisableUsers);
                        _eventLogger.Log($"Error disabling user accounts: {failedNames}",
                            EventLogEntryType.Error, 1539);
                        // As with the reset failure, a Sentry message is sent and the method
                        // returns before deletion.
                        SentrySdk.CaptureMessage($"Error disabling user accounts prior deletion: {failedNames}");
                        response.Status = StatusType.Error;
                        response.Payload = new ResponsePayload
                        {
                            Message = $"Error disabling user accounts prior deletion: {failedNames}",
                            Status = StatusType.Error,
                            Values = new { }
                        };

                        return response;
                    }
                }
                // When the recycle bin is off, this is the only directory change made. The
                // returned name is used only for the event log, while the response message shows
                // the id.
                username = _adService.DeleteJITUser(userId);
                
                response.Status = StatusType.Success;
                // Example: userId "abc" produces "JIT account: abc has successfully been removed
                // from Active Directory!".
                string message = "JIT account: " + userId + " has successfully been removed from Active Directory!";
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Message = message,
                    Values = new { }
                };
                // The deletion entry uses id 4004, shared with local JIT deletion.
                _eventLogger.Log("Just-In-Time Account Deleted" +
                    "\n\nUsername: " + username, EventLogEntryType.Information, 4004);
            }
            catch (Exception ex)
            {
                // Id 1520 is shared with the local JIT deletion failure.
                _eventLogger.Log("Error deleting JIT account command: " + ex.Message, EventLogEntryType.Error, 1520);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;

        }

        /// <summary>
        /// Replicates one account, by account name, from the given source server through the
        /// directory service.
        /// </summary>
        SocketClientCallback ReplicateAccountFromServer(JObject data)
        {

            SocketClientCallback response = new SocketClientCallback();
            JObject commandParams = (JObject)data.GetValue("params");
            string sourceServer = _commandUtils.GetStringValueFromParam(commandParams, "sourceServer");
            // Both values are read outside the try, before the replication call.
            string samAccountName = _commandUtils.GetStringValueFromParam(commandParams, "samAccountName");

            try
            {
                // Argument order is account name first, then source server.
                _adService.ReplicateAccountFromServer(samAccountName, sourceServer);
                // Success means the call returned; no event log entry is written on this path.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { }
                };
            }
            catch (Exception ex)
            {
                // Replication failures are sent to Sentry but not written to the event log.
                SentrySdk.CaptureException(ex);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };
            }

            return response;

        }

        /// <summary>
        /// Deletes a local JIT account and logs its name, answering with a message that carries the
        /// id.
        /// </summary>
        SocketClientCallback DeleteJITLocalAccount(JObject data)
        {

            SocketClientCallback response = new SocketClientCallback();
            try
            {
                JObject commandParams = (JObject)data.GetValue("params");
                // The id goes straight to deletion; there is no password reset or disable step as
                // in the directory variant.
                string userId = _commandUtils.GetStringValueFromParam(commandParams, "userId");

            
                // The deletion returns the account name for the log. The response message still
                // uses the id from params.
                var username = _localAccountService.DeleteJITUser(userId);

                response.Status = StatusType.Success;
                // Example: userId "abc" produces "JIT account: abc has successfully been removed
                // from Local!".
                string message = "JIT account: " + userId + " has successfully been removed from Local!";
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Message = message,
                    Values = new { }
                };
                _eventLogger.Log("Just-In-Time Account Deleted" +
                    "\n\nUsername: " + username, EventLogEntryType.Information, 4004);
            }
            catch (Exception ex)
            {
                // Failures are logged with id 1520 and sent to Sentry.
                _eventLogger.Log("Error deleting Local JIT account command: " + ex.Message, EventLogEntryType.Error, 1520);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;

        }
        
        /// <summary>
        /// Turns passwordless sign-in on or off. A logo is applied only when enabling.
        /// </summary>
        SocketClientCallback SetPasswordlessConfig(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            try
            {
                JObject commandParams = (JObject)data.GetValue("params");
                bool enabled = _commandUtils.GetBooleanValueFromParam(commandParams, "enabled");
                // The flag is stored before the logo is processed, so a failing ProcessImage
                // reports an error after SetPasswordlessConfig has already been called.
                _pwdlessConfig.SetPasswordlessConfig(enabled);

                // A logo is processed only when passwordless sign-in is being enabled and the key
                // exists.
                if(enabled && _commandUtils.ContainsProperty(commandParams, "logo")) {
                    string logo = _commandUtils.GetStringValueFromParam(commandParams, "logo");
                    _pwdlessConfig.ProcessImage(logo);
                }

                response.Status = StatusType.Success;
                // Example: enabling yields "Passwordless Sign-in Enabled!", which is both the
                // reply Message and the event text.
                string message = "Passwordless Sign-in " + (enabled ? "Enabled" : "Disabled") + "!";
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Message = message,
                    Values = new { }
                };
                // Enable and disable use separate event ids, 1527 and 1528.
                _eventLogger.Log(message, EventLogEntryType.Information, enabled ? 1527 : 1528);
            }
            catch (Exception ex)
            {
                // Errors from storing the flag or processing the logo share id 1529.
                _eventLogger.Log("Error setting passwordless config: " + ex.Message, EventLogEntryType.Error, 1529);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Turns end-user elevation on or off, applies any supplied branding when enabling, and
        /// then has the service reload its settings.
        /// </summary>
        SocketClientCallback SetEndUserElevationConfig(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            try
            {
                // Both the elevation service and its configuration must be present. Otherwise the
                // command is refused through the normal error path.
                if (_endUserElevation == null || _endUserElevationConfig == null)
                {
                    // Throwing here routes the refusal through the catch, so it is logged with id
                    // 1567 and sent to Sentry.
                    throw new Exception("EndUserElevation is not allowed for this agent");
                }
                JObject commandParams = (JObject)data.GetValue("params");
                bool enabled = _commandUtils.GetBooleanValueFromParam(commandParams, "enabled");
                // As with passwordless, the flag is stored before any branding step, so a branding
                // failure reports an error after the flag call.
                _endUserElevationConfig.SetEndUserElevationConfig(enabled);

                // Logo, icon and company name are applied only when enabling, and each only if its
                // key is present. Disabling leaves the stored branding untouched.
                if (enabled && _commandUtils.ContainsProperty(commandParams, "logo"))
                {
                    string logo = _commandUtils.GetStringValueFromParam(commandParams, "logo");
                    _endUserElevationConfig.ProcessImage(logo);
                }
                
                if (enabled && _commandUtils.ContainsProperty(commandParams, "icon"))
                {
                    string icon = _commandUtils.GetStringValueFromParam(commandParams, "icon");
                    _endUserElevationConfig.ProcessIcon(icon);
                }
                
                if (enabled && _commandUtils.ContainsProperty(commandParams, "companyName"))
                {
                    string companyName = _commandUtils.GetStringValueFromParam(commandParams, "companyName");
                    _endUserElevationConfig.ProcessCompanyName(companyName);
                }

                // UpdateConfig runs after the flag and branding have been applied, so the service
                // picks up the complete new settings.
                _endUserElevation.UpdateConfig();

                response.Status = StatusType.Success;
                // Example: disabling yields "End-User Elevation Disabled", with no trailing
                // exclamation mark.
                string message = "End-User Elevation " + (enabled ? "Enabled" : "Disabled");
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Message = message,
                    Values = new { }
                };
                // Disabling is logged as a warning with its own event id, while enabling is logged
                // as information.
                _eventLogger.Log(message, enabled ? EventLogEntryType.Information : EventLogEntryType.Warning, enabled ? 1565 : 1566);
            }
            catch (Exception ex)
            {
                // Any failure, including the null-dependency refusal, is logged with id 1567.
                _eventLogger.Log("Error setting End-User Elevation configuration: " + ex.Message, EventLogEntryType.Error, 1567);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Approves a passwordless request with the supplied credentials, or rejects it with the
        /// supplied status when either credential is empty.
        /// </summary>
        SocketClientCallback ApprovePasswordlessRequest(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            try
            {
                JObject commandParams = (JObject)data.GetValue("params");
                string requestId = _commandUtils.GetStringValueFromParam(commandParams, "requestId");
                string username = _commandUtils.GetStringValueFromParam(commandParams, "username");
                string password = _commandUtils.GetStringValueFromParam(commandParams, "password");
                // "status" is only used on the rejection branch.
                string status = _commandUtils.GetStringValueFromParam(commandParams, "status");

                // The request is approved only when both username and password are non-empty.
                // Otherwise it is rejected with the supplied status.
                if (!username.IsNullOrEmpty() && !password.IsNullOrEmpty())
                {
                    _pwdless.ApproveRequest(requestId, username, password);
                } else
                {
                    // The status string is forwarded to the rejection so the request records why
                    // it was not approved.
                    _pwdless.RejectRequest(requestId, status);
                }

                // Both branches reach this point, so the reply reads "Passwordless Sign-in
                // Approved" whether the request was approved or rejected.
                response.Status = StatusType.Success;
                string message = "Passwordless Sign-in Approved";
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Message = message,
                    Values = new { }
                };
            }
            catch (Exception ex)
            {
                // Approval failures use id 1537, shared with the deny handler.
                _eventLogger.Log("Error approving passwordless request: " + ex.Message, EventLogEntryType.Error, 1537);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }
        
        /// <summary>
        /// Denies one passwordless request by id and answers with a fixed message.
        /// </summary>
        SocketClientCallback DenyPasswordlessRequest(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            try
            {
                JObject commandParams = (JObject)data.GetValue("params");
                string requestId = _commandUtils.GetStringValueFromParam(commandParams, "requestId");
                // Denial needs only the request id.
                _pwdless.DenyRequest(requestId);

                // No event log entry is written for a successful denial.
                response.Status = StatusType.Success;
                string message = "Passwordless Sign-in Denied";
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Message = message,
                    Values = new { }
                };
            }
            catch (Exception ex)
            {
                // Id 1537 is shared with the approve handler, so only the message prefix tells
                // them apart.
                _eventLogger.Log("Error denying passwordless request: " + ex.Message, EventLogEntryType.Error, 1537);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Approves an end-user elevation request for an account SID, a link and a duration, then
        /// logs the approval.
        /// </summary>
        SocketClientCallback ApproveEndUserElevationRequest(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            try
            {
                // Only the elevation service is checked here; the elevation configuration is not
                // needed for approval.
                if (_endUserElevation == null)
                {
                    throw new Exception("EndUserElevation is not allowed for this agent");
                }
                JObject commandParams = (JObject)data.GetValue("params");
                string accountSID = _commandUtils.GetStringValueFromParam(commandParams, "accountSID");
                string link = _commandUtils.GetStringValueFromParam(commandParams, "link");
                // The duration arrives as text and is converted at the call below.
                string duration = _commandUtils.GetStringValueFromParam(commandParams, "duration");

                // Convert.ToInt32 turns a null duration into 0 and throws FormatException on
                // non-numeric text. That exception is caught below and reported as an approval
                // error.
                _endUserElevation.ApproveRequest(accountSID, link, Convert.ToInt32(duration));

                // Success is set only after ApproveRequest returns.
                response.Status = StatusType.Success;
                string message = "EndUserElevation Sign-in Approved";
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Message = message,
                    Values = new { }
                };

                // The event records the duration as received text, before conversion.
                _eventLogger.Log($"End-User Elevation Request Approved\nDuration: {duration}\nAccount SID: {accountSID}", EventLogEntryType.Information, 1572);
            }
            catch (Exception ex)
            {
                // Refusals, conversion errors and service errors all share id 1569 with the deny
                // and activate handlers.
                _eventLogger.Log("Error approving EndUserElevation request: " + ex.Message, EventLogEntryType.Error, 1569);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Denies an end-user elevation request for one account SID and logs the denial.
        /// </summary>
        SocketClientCallback DenyEndUserElevationRequest(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            try
            {
                // The same null check as approval refuses the command through the catch.
                if (_endUserElevation == null)
                {
                    throw new Exception("EndUserElevation is not allowed for this agent");
                }
                JObject commandParams = (JObject)data.GetValue("params");
                string accountSID = _commandUtils.GetStringValueFromParam(commandParams, "accountSID");
                // Denial is keyed by account SID, not by request id.
                _endUserElevation.DenyRequest(accountSID);

                // Success means DenyRequest returned; the reply has a fixed message.
                response.Status = StatusType.Success;
                string message = "EndUserElevation Request Denied";
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Message = message,
                    Values = new { }
                };

                // The denial entry uses id 1573, separate from approval's 1572.
                _eventLogger.Log($"End-User Elevation Request Denied\nAccount SID: {accountSID}", EventLogEntryType.Information, 1573);
            }
            catch (Exception ex)
            {
                _eventLogger.Log("Error denying EndUserElevation request: " + ex.Message, EventLogEntryType.Error, 1569);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Activates an approved elevation request for the given duration. The awaited result sets
        /// the response status.
        /// </summary>
        async Task<SocketClientCallback> ActivateEndUserElevationRequestAsync(JObject data)
        {
            SocketClientCallback response = new SocketClientCallback();
            try
            {
                if (_endUserElevation == null)
                {
                    throw new Exception("EndUserElevation is not allowed for this agent");
                }
                // Request id, account SID and duration are all read only after the null check
                // passes.
                JObject commandParams = (JObject)data.GetValue("params");
                string requestId = _commandUtils.GetStringValueFromParam(commandParams, "requestId");
                string accountSID = _commandUtils.GetStringValueFromParam(commandParams, "accountSID");
                // Example: duration "15" becomes 15 minutes or units as the service defines; "" or
                // text such as "abc" throws FormatException into the catch.
                string duration = _commandUtils.GetStringValueFromParam(commandParams, "duration");
                // The duration conversion follows the same rules as approval: null becomes 0 and
                // non-numeric text throws into the catch.
                bool wasActivated = await _endUserElevation.ActivateRequestAsync(requestId, accountSID, Convert.ToInt32(duration));

                // The top-level status follows the activation result, while the payload and the
                // event log entry are written the same way in both cases.
                if (wasActivated)
                {
                    response.Status = StatusType.Success;
                }
                else
                {
                    response.Status = StatusType.Error;
                }
                // The payload always reads Success with "EndUserElevation Request Activated", even
                // when wasActivated is false.
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Message = "EndUserElevation Request Activated",
                    Values = new { }
                };
                // The activation entry is written in both outcomes with id 1575.
                _eventLogger.Log($"Elevation Request Activated\nDuration: {duration}\nAccount SID: {accountSID}", EventLogEntryType.Information, 1575);
            }
            catch (Exception ex)
            {
                // Activation failures share id 1569 with the other elevation handlers.
                _eventLogger.Log("Error activating EndUserElevation request: " + ex.Message, EventLogEntryType.Error, 1569);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }

        /// <summary>
        /// Locks the computer for the given username through the directory service and logs the
        /// boolean result.
        /// </summary>
        public SocketClientCallback LockComputerAD(JObject data)
        {

            JObject commandParams = (JObject)data.GetValue("params");

            SocketClientCallback response = new SocketClientCallback();
            // The username is read outside the try and passed unchanged.
            string username = _commandUtils.GetStringValueFromParam(commandParams, "username");

            try
            {
                bool success = _adService.LockComputer(username);

                // The lock result is logged as true or false. A false result is still answered
                // with a success status.
                _eventLogger.Log($"User: {username} locked: {success}", EventLogEntryType.Information, 1540);
                // The reply status depends only on whether LockComputer threw, not on its result.
                response.Status = StatusType.Success;
                response.Payload = new ResponsePayload
                {
                    Status = StatusType.Success,
                    Values = new { }
                };
            }
            catch (Exception ex)
            {
                // Exceptions are logged with id 1541, separate from the 1540 result entry.
                _eventLogger.Log("Error Lock computer command: " + ex.Message, EventLogEntryType.Error, 1541);
                response.Status = StatusType.Error;
                response.Payload = new ResponsePayload
                {
                    Message = ex.Message,
                    Status = StatusType.Error,
                    Values = new { }
                };

                SentrySdk.CaptureException(ex);
            }

            return response;
        }
    }
}
