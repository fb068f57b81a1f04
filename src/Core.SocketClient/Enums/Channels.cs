/*
 * Lists the named channels of socket traffic; Unknown is member zero, so it is the default value.
 */
using System.Runtime.CompilerServices;
using Core.SocketClient.Attributes;

namespace Core.SocketClient.Enums {
	public enum Channels
	{
		Unknown,

		ServerAgent,

		Telmevo,

		ServerAgentUpdates,

        Handshake,

        HandshakeResponse,

        Ping,

        Login,

        AgentUpdate
    }
}
