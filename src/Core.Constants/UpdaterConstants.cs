/*
 * Messages and file names for the agent's update check, install, checksum match and install-log
 * upload.
 */
namespace Core.Constants
{
    public class UpdaterConstants
    {
        public const string SearchForUpdates = "Searching for updates";
        public const string UpToDate = "This agent is up to date";
        public const string InstallNewAgentInfo = "Installing new agent update version {0}";
        public const string TelmevoServiceFile = "TelmevoService.exe";
        /// <summary>
        /// Two placeholders, so string.Format needs two values, e.g. "a" and "b" give
        /// QPUpdate_a_b.exe.
        /// </summary>
        public const string InstallerFileName = "QPUpdate_{0}_{1}.exe";
        public const string AgentUpdatedMessage = "Agent sucessfully updated to version {0}";
        public const string AgentUpdatedRestartMessage = "Agent sucessfully updated to version {0}, A restart is required to complete the install.";
        public const string UnableSendInstallLog = "Unable to send remote install logs: {0}";
        /// <summary>
        /// Wildcard file pattern: matches any name ending in _AgentSetup.log, such as
        /// x_AgentSetup.log.
        /// </summary>
        public const string FindAgentInstallLog = "*_AgentSetup.log";
        public const string CheckSumErrorMessage = "The checksum is not matching";
        public const string UpdateTimeoutErrorMessage = "Update timeout expired, killing process";
        public const string AgentUpdateFailedErrorMessage = "Update failed with code {0}";
    }
}
