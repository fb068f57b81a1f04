/*
 * Carries the event logger that ISocketServer.Init receives; nothing here requires it.
 */
using Core.EventLogger;

namespace Core.SocketClient.Models
{
    public class SocketServerParams
    {
        public IEventLogger EventLogger { get; set; }
    }
}
