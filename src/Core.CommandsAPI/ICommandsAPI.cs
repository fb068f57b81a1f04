namespace Core.CommandsAPI
{
    using Core.ADService;
    using Core.Configuration;
    using Core.DomainService.Interfaces;
    using Core.EventLogger;
    using Core.LocalAccountService;
    using Core.MessagingQueue;
    using Core.Profiling;
    using Core.SocketClient;
    using Core.SocketClient.Models;
    using Core.TaskHelper.Interfaces;
    using Newtonsoft.Json.Linq;
    using Core.BaseException;
    using Core.Constants;
    using Core.CommandsAPI.Models;
    using Core.User.Common;
    using Core.WCFServer;
    using Core.CommandsAPI.Utils;
    using Core.ADConnectHelper;

    public interface ICommandsAPI
    {
        /// <summary>
        /// Receives the shared service references; the command methods below rely on them being set
        /// first.
        /// </summary>
        bool Init(CommandParams commandParams);

        /// <summary>
        /// Each handler takes the raw JSON parameters of one remote command and returns the
        /// callback sent back to the server.
        /// </summary>
        SocketClientCallback ChangePassword(JObject data);

        /// <summary>
        /// Unlike the handlers, this returns only a success flag, with no payload.
        /// </summary>
        bool Ack();

        SocketClientCallback GetUsers(JObject data);

        SocketClientCallback GetUser(JObject data);

        SocketClientCallback GetOrganizationalUnits(JObject data);

        SocketClientCallback GetSecurityGroups(JObject data);

        SocketClientCallback UnlockUser(JObject data);

        SocketClientCallback EnableUsers(JObject data);

        /// <summary>
        /// Takes no parameters because it only reads the current policies.
        /// </summary>
        SocketClientCallback GetPasswordPolicies();

        SocketClientCallback ChangeMultiPwdByAdmin(JObject data);

        SocketClientCallback UpdatePasswordPolicies(JObject data);

        /// <summary>
        /// Returns only whether the sync launched, not a callback for the server.
        /// </summary>
        bool LaunchADConnectSync();

        SocketClientCallback UpdateAgent();

        SocketClientCallback RestartService();

        SocketClientCallback GetLocalAccounts(JObject data);

        SocketClientCallback GetLocalAccount(JObject data);

        SocketClientCallback UnlockLocalAccount(JObject data);

        SocketClientCallback EnableLocalAccounts(JObject data);

        SocketClientCallback ResetLocalPasswordsByAdmin(JObject data);

        SocketClientCallback UpdateServiceAccounts(JObject data);

        SocketClientCallback GetLocalPasswordPolicies();

        SocketClientCallback GetUsersByDaysToExpire(JObject data);
    }
}
