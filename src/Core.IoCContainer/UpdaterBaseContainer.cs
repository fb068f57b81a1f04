/*
 * Gathers the logger, configuration and FenvoDex services that updater code shares, resolving them
 * through an IDependencyService. The parameterless constructor uses the static container.
 * Construction hands the logger to the configuration's Init, then initializes FenvoDex with that
 * configuration and the consumer API.
 */
using Core.ConsumerAPI;
using Core.Configuration;
using Core.EventLogger;
using Telmevo.Agent.FenvoDex;
using Telmevo.Agent.FenvoDex.Models;

namespace Core.IoCContainer
{
    public class UpdaterBaseContainer
    {
        public IDependencyService DependencyServices { get; private set; }
        public IConfiguration Configuration { get; private set; }
        public IEventLogger EventLogger { get; private set; }
        public IFenvoDex FenvoDex { get; private set; }

        public UpdaterBaseContainer() : this(new LocalDependencyService())
        {
        }

        public UpdaterBaseContainer(IDependencyService dependencyService)
        {
            DependencyServices = dependencyService;

            // Resolved first because Configuration.Init below needs it.
            EventLogger = DependencyServices.Get<IEventLogger>();

            Configuration = DependencyServices.Get<IConfiguration>();
            Configuration.Init(EventLogger);

            FenvoDex = DependencyServices.Get<IFenvoDex>();

            UpdateFenvoDexConfiguration();
        }

        /// <summary>
        /// Subclasses can call this to rerun FenvoDex.Init with the current Configuration and the
        /// consumer API resolved at call time.
        /// </summary>
        protected void UpdateFenvoDexConfiguration()
        {
            var consumerAPI = DependencyServices.Get<IConsumerAPI>();

            FenvoDexParams fenvoDexParams = new FenvoDexParams
            {
                Configuration = Configuration,
                ConsumerAPI = consumerAPI
            };
            
            FenvoDex.Init(fenvoDexParams);
        }
    }
}
