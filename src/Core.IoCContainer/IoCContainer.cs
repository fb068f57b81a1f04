/*
 * Builds the process-wide service provider that lookups in this assembly resolve against.
 * Configure registers each service interface against one implementation as a singleton, adds the
 * HTTP client factory, then stores the built provider in a static field. LocalDependencyService
 * reads that field, so Configure must run before any Get call, including the ones
 * UpdaterBaseContainer makes in its constructor.
 */
using Core.ADService;
using Core.CommandsAPI;
using Core.ConsumerAPI;
using Core.Configuration;
using Core.DomainService;
using Core.DomainService.Interfaces;
using Core.EventLogger;
using Core.LocalAccountService;
using Core.MessagingQueue;
using Core.Profiling;
using Core.SocketClient;
using Core.TaskHelper;
using Core.TaskHelper.Interfaces;
using Core.WCFServer;
using Microsoft.Extensions.DependencyInjection;
using Telmevo.Agent.EndUserElevation;
using Telmevo.Agent.Passwordless;
using Telmevo.Agent.FenvoDex;
using TelmeVo.Agent.Notifications;

namespace Core.IoCContainer
{
    public static class IoCContainer
    {
        /// <summary>
        /// Null until Configure runs; a second call replaces it with a new provider, so singletons
        /// resolved earlier differ from those it hands out afterwards.
        /// </summary>
        public static ServiceProvider Container;

        public static void Configure()
        {
            var services = new ServiceCollection();
            // Each singleton is created on first resolution and then shared by every consumer of
            // this provider.
            services.AddSingleton<ICommandsAPI, Core.CommandsAPI.CommandsAPI>();
            services.AddSingleton<IADService, Core.ADService.ADService>();
            services.AddSingleton<ILocalAccountService, Core.LocalAccountService.LocalAccountService>();
            services.AddSingleton<IMessageQueue, MessageQueue>();
            services.AddSingleton<ICommandService, Core.SocketClient.SocketClient>();
            services.AddSingleton<IWCFServer, WCFService>();
            services.AddSingleton<ISocketServer, SocketServer>();
            services.AddSingleton<IProfileApp, ProfileApp>();
            services.AddSingleton<IConfiguration, Core.Configuration.Configuration>();
            services.AddSingleton<IEventLogger, Core.EventLogger.EventLogger>();
            services.AddSingleton<ITaskHelper, Core.TaskHelper.TaskHelper>();
            services.AddSingleton<IConsumerAPI, Core.ConsumerAPI.ConsumerAPI>();
            services.AddSingleton<IFenvoDex, FenvoDex>();
            services.AddSingleton<IDomainService, Domain>();
            services.AddSingleton<INotificationManager, NotificationManager>();
            services.AddSingleton<IPasswordless, Passwordless>();
            services.AddSingleton<IPasswordlessConfiguration, PasswordlessConfiguration>();
            services.AddSingleton<IEndUserElevation, EndUserElevation>();
            services.AddSingleton<IEndUserElevationConfiguration, EndUserElevationConfiguration>();
            // Registers IHttpClientFactory so services can obtain HTTP clients from the container.
            services.AddHttpClient();

            Container = services.BuildServiceProvider();
        }
    }
}
