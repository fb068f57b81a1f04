/*
 * Delegate type for a callback that takes one string message and returns nothing.
 */
namespace Core.SocketClient {
	public delegate void SocketClientAckCall(string message);
}
