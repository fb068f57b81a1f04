/*
 * Kinds of remote-call events; GetName turns each into its upper-cased name, e.g.
 * "STOPRECONNECTION".
 */
using System.Runtime.CompilerServices;
using Core.SocketClient.Attributes;

namespace Core.SocketClient.Enums {
	public enum RPCEvents
	{
		Command,

		AgentNotification,

        StopReconnection
    }
}
