/*
 * Declares the client contract: set up with an event logger and elevation configuration, listen
 * for commands until the token cancels, register a config-update action, and send messages.
 */
using Core.Configuration;
using Core.EventLogger;
using System.Threading.Tasks;
using System.Threading;
using System;
using Newtonsoft.Json;

namespace Telmevo.ElevateApp
{
    public interface IEndUserElevationClient
    {
        void Init(IEventLogger eventLogger, IEndUserElevationConfiguration endUserElevationConfig);
        Task ListenForCommands(CancellationToken cancellationToken);
        void SetUpdateConfigAction(Action updateConfigAction);
        Task SendMessageAsync(object commandData);
    }
}
