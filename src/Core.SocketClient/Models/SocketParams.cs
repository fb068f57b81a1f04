/*
 * Bundles the dependencies that ICommandService.Init receives: configuration, event logging,
 * domain and local-account services, and passwordless and end-user-elevation settings together
 * with the elevation service itself. Every property is settable and none is checked here, so unset
 * ones stay null.
 */
using Core.Configuration;
using Core.DomainService.Interfaces;
using Core.EventLogger;
using Core.LocalAccountService;
using Telmevo.Agent.EndUserElevation;

namespace Core.SocketClient.Models
{
    public class SocketParams
    {

        public IConfiguration Configuration { get; set; }
        public IEventLogger EventLogger { get; set; }
        public IDomainService DomainService { get; set; }
        public ILocalAccountService LocalAccountService { get; set; }
        public IPasswordlessConfiguration PasswordlessConfiguration { get; set; }
        public IEndUserElevationConfiguration EndUserElevationConfiguration { get; set; }
        public IEndUserElevation EndUserElevation { get; set; }
    }
}
