/*
 * Keeps the log messages for the agent service's start, run, stop and dispose steps, plus the
 * environment name sent with error reports.
 */
namespace Core.Constants
{
    public class AgentServiceConstants
    {
        public const string AgentServiceStartService = "Starting Telmevo Server Agent";
        public const string AgentServiceSocketClientStarts = "Initialize pub sub";
        public const string AgentServiceSocketClientStarted = "Running pub sub";
        /// <summary>
        /// Takes one value in {0}, as does the initialization error below; string.Format with a {0}
        /// slot and no argument throws FormatException.
        /// </summary>
        public const string AgentServiceInitError = "Error Initializing: {0}, Service will restart";
        public const string AgentServiceStopService = "Stopping Telmevo Server Agent";
        public const string AgentServiceServiceStopped = "Service Stopping";
        public const string AgentServiceSchedulerPaused = "Scheduer has been paused";
        public const string AgentServiceSchedulerShutdown = "Scheduler has been shutdown";
        public const string AgentServiceSocketServiceDisposed = "Socket service has been disposed";
        public const string AgentServiceComponentsDisposedService = "Components have been disposed";
        public const string AgentServiceInitalizationError = "Error starting: {0}";
        public const string AgentServiceSocketClientReconnecting = "Reconnecting...";
        /// <summary>
        /// Environment name attached to Sentry reports; being const, its value is copied into each
        /// calling assembly at build time.
        /// </summary>
        public const string AgentServiceSentryLogEnvironment = "PRODUCTION";
    }
}
