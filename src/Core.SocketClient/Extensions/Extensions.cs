using Core.SocketClient.Enums;
using System;

namespace Core.SocketClient.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Channel names go out upper-cased whatever the culture, e.g. ServerAgentUpdates becomes
        /// "SERVERAGENTUPDATES".
        /// </summary>
        public static string GetName(this Channels channel)
        {
            return channel.ToString().ToUpperInvariant();
        }
        public static string GetName(this RPCEvents evt)
        {
            return evt.ToString().ToUpperInvariant();
        }
    }
}
