using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Core.Constants;
using Core.IoCContainer;
using Sentry;

namespace TelmeVo.Agent.ServerAgent
{
    /// <summary>
    /// TelmevoService: starts the agent, runs until it is stopped, then disposes its parts.
    /// </summary>
    class Program
    {
        /// <summary>
        /// How often the users, groups and policies are synced again after the start.
        /// </summary>
        private const int SyncIntervalMilliseconds = 60 * 60 * 1000;

        private static readonly ManualResetEvent _stopped = new ManualResetEvent(false);

        static int Main(string[] args)
        {
            // No DSN is configured here, so Sentry records nothing.
            using (SentrySdk.Init(options => { options.Dsn = string.Empty; options.Environment = AgentServiceConstants.AgentServiceSentryLogEnvironment; }))
            {
                BaseContainer container;
                Timer syncTimer;
                try
                {
                    IoCContainer.Configure();
                    container = BaseContainer.Instance;
                    container.EventLogger.Log(AgentServiceConstants.AgentServiceStartService, EventLogEntryType.Information, Constants.GetLine());

                    container.SocketClient.OnConnected(async () =>
                    {
                        await container.MessageQueue.EnqueuePendingMessages();
                        if (container.EndUserElevation != null)
                            await container.EndUserElevation.SendPendingCompletedRequests();
                    });
                    container.SocketClient.OnDisconnected(reason => container.EventLogger.Log(AgentServiceConstants.AgentServiceSocketClientReconnecting, EventLogEntryType.Warning, Constants.GetLine()));
                    container.SocketClient.SetAppVersion(FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location).FileVersion);

                    container.EventLogger.Log(AgentServiceConstants.AgentServiceSocketClientStarts, EventLogEntryType.Information, Constants.GetLine());
                    container.SocketClient.OpenPubsub();
                    container.EventLogger.Log(AgentServiceConstants.AgentServiceSocketClientStarted, EventLogEntryType.Information, Constants.GetLine());

                    container.WCFServer.Start();

                    bool isADServer = container.Configuration.AgentRole.Equals(AgentRoles.AD_SERVER);
                    if (isADServer)
                    {
                        container.SocketServer.SetMessageCallback(message => container.NotificationManager.SendPasswordFilterNotification(message.Username, message.Password));
                        container.SocketServer.BeginListening();
                    }

                    container.NotificationManager.StartChangeNotifier();
                    container.NotificationManager.BeginListenForWindowsLogins();
                    syncTimer = new Timer(_ => Sync(container, isADServer), null, 0, SyncIntervalMilliseconds);
                }
                catch (Exception ex)
                {
                    new Core.EventLogger.EventLogger().Log(string.Format(AgentServiceConstants.AgentServiceInitError, ex.GetBaseException().Message), EventLogEntryType.Error, Constants.GetLine());
                    return 1;
                }

                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; _stopped.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => _stopped.Set();
                _stopped.WaitOne();

                container.EventLogger.Log(AgentServiceConstants.AgentServiceStopService, EventLogEntryType.Information, Constants.GetLine());
                container.SocketClient.Dispose();
                container.EventLogger.Log(AgentServiceConstants.AgentServiceSocketServiceDisposed, EventLogEntryType.Information, Constants.GetLine());
                syncTimer.Dispose();
                container.EventLogger.Log(AgentServiceConstants.AgentServiceSchedulerShutdown, EventLogEntryType.Information, Constants.GetLine());
                container.NotificationManager.Dispose();
                container.SocketServer.Dispose();
                container.Passwordless.Dispose();
                container.EndUserElevation?.Dispose();
                container.WCFServer.Stop();
                container.EventLogger.Log(AgentServiceConstants.AgentServiceComponentsDisposedService, EventLogEntryType.Information, Constants.GetLine());
                container.EventLogger.Log(AgentServiceConstants.AgentServiceServiceStopped, EventLogEntryType.Information, Constants.GetLine());
                IoCContainer.Container.Dispose();
                return 0;
            }
        }

        private static void Sync(BaseContainer container, bool isADServer)
        {
            if (isADServer)
            {
                Task.WaitAll(container.NotificationManager.SyncUsersFromAD(), container.NotificationManager.SyncGroupsFromAD(), container.NotificationManager.UpdatedDomainPolicyAsync());
            }
            else
            {
                container.NotificationManager.SyncLocalUsers().Wait();
            }
        }
    }
}
