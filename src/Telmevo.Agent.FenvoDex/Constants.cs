/*
 * Holds the request paths the agent sends to its server, as string constants: configuration fetch
 * and update, version lookup and checksum, install, update and uninstall notices, log and snapshot
 * uploads, and passwordless and elevation requests.
 */
namespace Telmevo.Agent.FenvoDex
{
    public class Constants
    {
        public const string GetAgentConfig = "/Customer/getAgentConfiguration";
        public const string GetAgentConfigUpdate = "/Customer/getAgentConfigurationUpdate";
        public const string GetLatestAgentVersionInfo = "/Customer/getLastestAgentVersionInfo";
        public const string AgentInstallNotification = "/Customer/agentInstallNotification";
        public const string AgentUpdateNotification = "/Customer/agentUpdateNotification";
        public const string AgentUninstallNotification = "/Customer/agentUninstallNotification";
        public const string AgentUploadLogFile = "/Customer/uploadLogsFile";
        public const string AgentUploadSnapshotFile = "/Customer/uploadSnapshotFile";
        public const string AgentCheckSumFile = "/Customer/checkSumLastestAgent";

        /// <summary>
        /// These three paths don't begin with /Customer, and the passwordless path has its own /v2
        /// segment.
        /// </summary>
        public const string PasswordlessAgentRequest = "/v2/passwordless/request";
        public const string EndUserElevationRequest = "/features/elevation/request";
        public const string EndUserElevationRequestComplete = "/features/elevation/completeRequest";
    }
}
