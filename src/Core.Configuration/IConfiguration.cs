using System;
using Core.EventLogger;

namespace Core.Configuration
{
    /// <summary>
    /// Interface to define the configuration file options
    /// </summary>
    public interface IConfiguration
    {
        /// <summary>
        /// Database connection string
        /// </summary>
        string DatabaseConnectionString { get; }

        /// <summary>
        /// Password
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// Agent id
        /// </summary>
        Guid AgentId { get; set; }

        /// <summary>
        /// Messaging address
        /// </summary>
        string MessagingUri { get; set; }

        /// <summary>
        /// Messaging port
        /// </summary>
        int MessagingPort { get; set; }

        /// <summary>
        /// Messaging password
        /// </summary>
        string MessagingPassword { get; set; }

        /// <summary>
        /// Min delay to reconnect
        /// </summary>
        int? MinReconnectionDelay { get; set; }

        /// <summary>
        /// Max delay to reconnect
        /// </summary>
        int? MaxReconnectionDelay { get; set; }

        /// <summary>
        /// Max retries to reconnect
        /// </summary>
        int? MaxReconnectionAttempts { get; set; }

        /// <summary>
        /// Time that must be wait between each reconnection attemp.
        /// </summary>
        int MessagingWaitToReconnect { get; set; }

        /// <summary>
        /// Keep alive interval of messaging worker
        /// </summary>
        int MessagingKeepAlive { get; set; }

        /// <summary>
        /// Grant api address
        /// </summary>
        string ApiUri { get; set; }

        /// <summary>
        /// Agent runs on DC server
        /// </summary>
        bool IsDomainController { get; }

        /// <summary>
        /// AD enabled
        /// </summary>
        bool ADEnabled { get; }

        /// <summary>
        /// Support agent from :
        /// AD Joind: true
        /// Workgroup: false
        /// </summary>
        bool ADWorkstation { get; }

        /// <summary>
        /// Server name
        /// </summary>
        string ServerName { get; }

        /// <summary>
        /// Windows version
        /// </summary>
        string WindowsVersion { get; }

        /// <summary>
        /// Server role
        /// </summary>
        string AgentRole { get; set; }
        /// <summary>
        /// AWS region
        /// </summary>
        string Region { get; set; }

        /// <summary>
        /// Set the Agent application path
        /// </summary>
        string AppPath { get; set; }

        /// <summary>
        /// Indicates if the OUs file exists
        /// </summary>
        bool IsOusFileExist { get; }

        /// <summary>
        /// Returns the path of the OUs file, whose existence IsOusFileExist reports.
        /// </summary>
        string GetOusFilePath { get; }

        /// <summary>
        /// Indicates if the security groups file exists.
        /// </summary>
        bool IsSecurityGroupsFileExist { get; }

        /// <summary>
        /// Returns the path of the security groups file.
        /// </summary>
        string GetSecurityGroupsFilePath { get; }


        /// <summary>
        /// This and QpUniqueAgentId differ only in the case of the first letter; this one is
        /// settable, the other is read-only.
        /// </summary>
        string qpUniqueAgentId { get; set; }

        string QpUniqueAgentId { get; }

        /// <summary>
        /// Held as a string, not a bool.
        /// </summary>
        string UseCustomMSA { get; }

        /// <summary>
        ///     Init Configuration values
        /// </summary>
        /// <param name="eventLogger">Event logger</param>
        /// <returns>Indicates if it was posible the initialization</returns>
        bool Init(IEventLogger eventLogger);

        /// <summary>
        ///     Reload configuration values
        /// </summary>
        /// <returns>Indicates if it was posible the reinitialization</returns>
        bool ReloadConfig();

        /// <summary>
        /// Save all updated values
        /// </summary>
        /// <returns>If it is saved successfully</returns>
        bool Save();

        /// <summary>
        /// Save credential user
        /// </summary>
        /// <returns>If it is saved successfully</returns>
        bool SetUserCredentials(string password, Guid agentId, string agentRole);

        /// <summary>
        /// Save the messaging and api uri
        /// </summary>
        /// <param name="messagingUri"></param>
        /// <param name="apiUri"></param>
        /// <returns></returns>
        bool SetServersValues(string messagingUri, string apiUri, string region);

        /// <summary>
        /// Save Reconnection interval values
        /// </summary>
        /// <param name="minRecconectionInterval"></param>
        /// <param name="maxRecconectionInterval"></param>
        /// <returns></returns>
        bool SetReconnectionInterval(int? minRecconectionInterval, int? maxRecconectionInterval, int? maxReconnectionAttemps);

        /// <summary>
        /// Save Role
        /// </summary>
        /// <param name="agentRole"></param>
        /// <returns></returns>
        bool SetRole(string agentRole);

        /// <summary>
        /// Saves only the messaging address, unlike SetServersValues, which also saves the api
        /// address and region.
        /// </summary>
        bool SetMessagingUri(string messagingUri);

        /// <summary>
        /// Returns the path of the configuration file.
        /// </summary>
        string GetConfigFilePath();

        /// <summary>
        /// Returns the key password.
        /// </summary>
        string GetKeyPassword();

        /// <summary>
        /// Configure the sentry scope
        /// </summary>
        void ConfigureSentryScope();
    }
}
