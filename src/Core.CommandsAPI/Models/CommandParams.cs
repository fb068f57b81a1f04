namespace Core.CommandsAPI.Models
{
    using Core.ADService;
    using Core.Configuration;
    using Core.DomainService.Interfaces;
    using Core.EventLogger;
    using Core.LocalAccountService;
    using Core.MessagingQueue;
    using Core.Profiling;
    using Core.SocketClient;
    using Core.TaskHelper.Interfaces;
    using Core.WCFServer;
    using Telmevo.Agent.EndUserElevation;
    using Telmevo.Agent.Passwordless;
    using Telmevo.Agent.FenvoDex;

    /// <summary>
    /// Object that contains all services references used by commands API to perform tasks.
    /// </summary>
    public class CommandParams
    {
        #region Properties

        /// <summary>
        /// Holds every service a command handler may use; all members are settable and nothing here
        /// checks that they are set, so handlers see null for any service not supplied.
        /// </summary>
        public ICommandService SocketClient { get; set; }

        public IADService ADService { get; set; }

        public IEventLogger EventLogger { get; set; }

        public IDomainService DomainService { get; set; }

        public ILocalAccountService LocalAccountService { get; set; }

        public ITaskHelper TaskHelper { get; set; }

        public IMessageQueue MessageQueue { get; set; }

        public IConfiguration Configuration { get; set; }

        public IProfileApp ProfileService { get; set; }

        public IFenvoDex FenvoDex { get; set; }

        public IWCFServer WCFServer { get; set; }

        /// <summary>
        /// Fully qualified to pick the Core.Configuration interface, since the Telmevo namespaces
        /// are also imported.
        /// </summary>
        public Core.Configuration.IPasswordlessConfiguration PasswordlessConfiguration { get; set; }

        public IPasswordless Passwordless { get; set; }

        public IEndUserElevation EndUserElevation { get; set; }

        public Core.Configuration.IEndUserElevationConfiguration EndUserElevationConfiguration { get; set; }

        #endregion
    }
}
