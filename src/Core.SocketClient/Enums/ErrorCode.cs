/*
 * Assigns fixed numeric codes to normal, socket and service outcomes, numbered explicitly rather
 * than by declaration order.
 */
namespace Core.SocketClient.Enums {
	public enum ErrorCode {
		Normal = 789,

		SocketIn = 110,
		SocketOut = 111,
		SocketConnection = 117,
		SocketFunction = 116,
		SocketConnected = 118,

		ServiceError = 1000,
		ServiceInfo = 1022,
	}
}
