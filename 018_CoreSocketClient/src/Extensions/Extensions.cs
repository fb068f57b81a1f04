using Core.SocketClient.Enums;
using System;

namespace Core.SocketClient.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Channel names go out upper-cased, e.g. ServerAgentUpdates becomes "SERVERAGENTUPDATES".
        /// </summary>
        public static string GetName(this Channels channel)
        {
            return channel.ToString().ToUpper();
        }
        public static string GetName(this RPCEvents evt)
        {
            return evt.ToString().ToUpper();
        }
    }
}
