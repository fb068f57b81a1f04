/*
 * Builds the agent's service graph once at startup and exposes each service as a property of a
 * lazily created singleton. The constructor takes each service from the dependency service
 * inherited from UpdaterBaseContainer and initialises it with the logger, configuration and
 * services built before it. It then hands groups of them to the message queue, task helper,
 * commands and notification layers. Order is significant: SocketClient exists only after
 * SyncSocketUri has run, so every parameter object that carries it is built after that blocking
 * call. A registry flag makes deletion of the existing database files a one-time step before the
 * local database is created.
 */
using Core.ADService;
using Core.CommandsAPI;
using Core.CommandsAPI.Models;
using Core.Configuration;
using Core.Constants;
using Core.DomainService.Interfaces;
using Core.EventLogger;
using Core.LocalAccountService;
using Core.MessagingQueue;
using Core.MessagingQueue.Models;
using Core.Profiling;
using Core.RegistryHelper;
using Core.SocketClient;
using Core.SocketClient.Models;
using Core.TaskHelper.Interfaces;
using Core.TaskHelper.Models;
using Core.WCFServer;
using TelmeVo.Agent.LocalDataBase;
using TelmeVo.Agent.Notifications;
using TelmeVo.Agent.Notifications.Models;
using Telmevo.Agent.Passwordless;
using Telmevo.Agent.FenvoDex.Models;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Telmevo.Agent.EndUserElevation;

namespace Core.IoCContainer
{
    public class BaseContainer : UpdaterBaseContainer
    {
        private static BaseContainer _instance;
        /// <summary>
        /// Built on first read with the default LocalDependencyService; every later read returns
        /// that same object.
        /// </summary>
        public static BaseContainer Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BaseContainer();
                }
                return _instance;
            }
        }

        public ICommandsAPI CommandsAPI { get; private set; }
        public ICommandService SocketClient { get; private set; }
        public ISocketServer SocketServer { get; private set; }
        public ITaskHelper TaskHelper { get; private set; }
        public IADService ADService { get; private set; }
        public IProfileApp ProfileApp { get; private set; }
        public ILocalDataBase LocalDataBase { get; private set; }
        public IDomainService DomainService { get; private set; }
        public IMessageQueue MessageQueue { get; private set; }
        public ILocalAccountService LocalAccountService { get; private set; }
        public INotificationManager NotificationManager { get; private set; }
        public IWCFServer WCFServer { get; private set; }
        public IPasswordlessConfiguration PasswordlessConfiguration { get; private set; }
        public IPasswordless Passwordless { get; private set; }
        public IEndUserElevation EndUserElevation { get; private set; }
        public IEndUserElevationConfiguration EndUserElevationConfiguration { get; private set; }

        /// <summary>
        /// Uses LocalDependencyService as the source of every service requested below.
        /// </summary>
        public BaseContainer() : this(new LocalDependencyService())
        {
        }

        /// <summary>
        /// DependencyServices, EventLogger, Configuration and FenvoDex are not declared in this
        /// class, so they come from the base constructor, which has already run when this body
        /// starts.
        /// </summary>
        public BaseContainer(IDependencyService dependencyService) : base(dependencyService)
        {
            // Runs before any service is initialised, ahead of everything the constructor does
            // below.
            Configuration.ConfigureSentryScope();
            CommandsAPI = DependencyServices.Get<ICommandsAPI>();
            DomainService = DependencyServices.Get<IDomainService>();
            DomainService.Init(EventLogger);
            WCFServer = DependencyServices.Get<IWCFServer>();
            WCFServer.Init(EventLogger);
            PasswordlessConfiguration = DependencyServices.Get<IPasswordlessConfiguration>();
            // On an agent whose role is exactly "AD Server", EndUserElevationConfiguration stays
            // null, and that null is passed on in SocketParams and CommandParams.
            if (!Configuration.AgentRole.Equals("AD Server"))
            {
                EndUserElevationConfiguration = DependencyServices.Get<IEndUserElevationConfiguration>();
            }

            SocketServer = DependencyServices.Get<ISocketServer>();
            SocketServerParams socketServerParams = new SocketServerParams
            {
                EventLogger = EventLogger,
            };
            SocketServer.Init(socketServerParams);

            ADService = DependencyServices.Get<IADService>();
            ADService.Init(DomainService, Configuration);

            LocalAccountService = DependencyServices.Get<ILocalAccountService>();
            LocalAccountService.Init(EventLogger);


            ProfileApp = DependencyServices.Get<IProfileApp>();
            ProfileApp.Init(FenvoDex, Configuration);

            // Created directly from the connection string rather than taken from the dependency
            // service.
            LocalDataBase = new LocalDataBase(Configuration.DatabaseConnectionString);

            RegistryHelper.RegistryHelper registryHelper = new RegistryHelper.RegistryHelper();
            // Until the registry value reads "1", the database file and its "-shm" and "-wal"
            // companions are deleted, so the new database cannot pick up leftover shared-memory or
            // write-ahead data.
            if (!registryHelper.GetRegValue("IsDBDeleted").Equals("1"))
            {
                try
                {
                    string databaseFilePath = System.IO.Path.Combine(Constants.Constants.AppDataSystemProfile, "TelmevoAgent.db");
                    string sharedMemoryFilePath = System.IO.Path.Combine(Constants.Constants.AppDataSystemProfile, "TelmevoAgent.db-shm");
                    string walFilePath = System.IO.Path.Combine(Constants.Constants.AppDataSystemProfile, "TelmevoAgent.db-wal");

                    if (System.IO.File.Exists(databaseFilePath))
                    {
                        System.IO.File.Delete(databaseFilePath);
                    }

                    if (System.IO.File.Exists(sharedMemoryFilePath))
                    {
                        System.IO.File.Delete(sharedMemoryFilePath);
                    }

                    if (System.IO.File.Exists(walFilePath))
                    {
                        System.IO.File.Delete(walFilePath);
                    }
                    // Set only after all three deletions succeed. If any step throws, the flag
                    // stays unset and deletion is retried on the next start.
                    registryHelper.SetRegKeyValueIfNotExists("IsDBDeleted", "1");
                }
                catch (Exception ex)
                {
                    EventLogger.Log($"Failed to delete the old database: {ex.Message}", EventLogEntryType.Error, Constants.Constants.GetLine());
                }
            }

            // When CreateDatabase reports true, the InitialGroupNotificationSent registry value is
            // reset to "0" so that state matches the fresh database.
            if(LocalDataBase.CreateDatabase())
            {
                registryHelper.SetRegValue("InitialGroupNotificationSent", "0");
            }

            // Runs for every role, including "AD Server", where EndUserElevation itself is never
            // created.
            LocalDataBase.CreateElevationRequestsTable();

            // Placed after database setup because EndUserElevation.Init receives LocalDataBase.
            if (!Configuration.AgentRole.Equals("AD Server"))
            {
                EndUserElevation = DependencyServices.Get<IEndUserElevation>();
                EndUserElevation.Init(EventLogger, FenvoDex, LocalDataBase);
            }

            // Blocks the constructor until SyncSocketUri finishes on a thread-pool thread. An
            // exception thrown from the finally block there would surface here wrapped in an
            // AggregateException.
            _ = Task.Run(() => SyncSocketUri()).Result;

            // Must follow the sync above, because MessageParams reads SocketClient, which is
            // assigned there.
            MessageQueue = DependencyServices.Get<IMessageQueue>();
            MessageParams messageQueueParams = new MessageParams
            {
                EventLogger = EventLogger,
                LocalDataBase = LocalDataBase,
                SocketClient = SocketClient
            };
            MessageQueue.Init(messageQueueParams);

            Passwordless = DependencyServices.Get<IPasswordless>();
            Passwordless.Init(EventLogger, FenvoDex);

            // Initialised after MessageQueue, which it receives in its parameters.
            TaskHelper = DependencyServices.Get<ITaskHelper>();
            TaskHelperParams taskHelperParams = new TaskHelperParams
            {
                EventLogger = EventLogger,
                MessageQueue = MessageQueue,
                Configuration = Configuration,
            };
            TaskHelper.Init(taskHelperParams);

            // Gathers nearly every service for the commands layer. On an "AD Server" agent, both
            // end-user elevation entries are null.
            CommandParams commandParams = new CommandParams
            {
                SocketClient = SocketClient,
                ADService = ADService,
                DomainService = DomainService,
                LocalAccountService = LocalAccountService,
                TaskHelper = TaskHelper,
                EventLogger = EventLogger,
                MessageQueue = MessageQueue,
                Configuration = Configuration,
                FenvoDex = FenvoDex,
                ProfileService = ProfileApp,
                WCFServer = WCFServer,
                PasswordlessConfiguration = PasswordlessConfiguration,
                Passwordless = Passwordless,
                EndUserElevationConfiguration = EndUserElevationConfiguration,
                EndUserElevation = EndUserElevation
            };
            CommandsAPI.Init(commandParams);

            // Initialised last, after LocalDataBase and MessageQueue exist.
            NotificationManager = DependencyServices.Get<INotificationManager>();
            NotificationParams notificationParams = new NotificationParams
            {
                EventLogger = EventLogger,
                Configuration = Configuration,
                ADService = ADService,
                LocalAccountService = LocalAccountService,
                DomainService = DomainService,
                LocalDataBase = LocalDataBase,
                MessageQueue = MessageQueue
            };
            NotificationManager.Init(notificationParams);
        }

        /// <summary>
        /// Downloads the agent configuration to refresh the messaging URI and reconnection
        /// settings, then always creates SocketClient. A failed download is only logged, so the
        /// socket client starts with whatever values Configuration already holds.
        /// </summary>
        private async Task<bool> SyncSocketUri()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            try
            {
                AgentConfiguration agentConfiguration = await FenvoDex.DownloadConfiguration(Configuration.AgentId, Configuration.Password, Configuration.ApiUri, Configuration.QpUniqueAgentId);
                // For example, if the stored URI is X and the server returns Y, Y is saved to disk
                // and pushed to FenvoDex. If the server also returns X, nothing is written.
                if (agentConfiguration.MessagingUri != Configuration.MessagingUri)
                {
                    Configuration.SetMessagingUri(agentConfiguration.MessagingUri);
                    Configuration.Save();
                    UpdateFenvoDexConfiguration();

                }
                // Applied on every successful download, even when the URI is unchanged.
                Configuration.SetReconnectionInterval(agentConfiguration.MinReconnectionInterval, agentConfiguration.MaxReconnectionInterval, agentConfiguration.MaxReconnectionAttempts);
            }
            catch (Exception ex)
            {
                EventLogger.Log($"Get MsgUri error :{ex.Message}", EventLogEntryType.Error, Constants.Constants.GetLine());
            }
            finally
            {
                // Kept in finally so SocketClient is never left null for the MessageQueue and
                // CommandParams setup that follows in the constructor.
                SocketClient = DependencyServices.Get<ICommandService>();
                SocketParams socketParams = new SocketParams
                {
                    Configuration = Configuration,
                    EventLogger = EventLogger,
                    DomainService = DomainService,
                    LocalAccountService = LocalAccountService,
                    PasswordlessConfiguration = PasswordlessConfiguration,
                    EndUserElevationConfiguration = EndUserElevationConfiguration,
                    EndUserElevation = EndUserElevation
                };
                SocketClient.Init(socketParams);
            }

            // The result is always true. The only way to fail is an exception escaping
            // SocketClient.Init in the finally block.
            tcs.SetResult(true);

            return await tcs.Task;
        }
    }
}
