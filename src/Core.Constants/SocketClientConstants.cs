/*
 * Log message templates for the socket client's connection, disconnection, message traffic and
 * request handling.
 */
namespace Core.Constants
{
    public class SocketClientConstants
    {
        public const string SocketServerWaitingForAuth = "Connected to server, waiting for authentication";
        public const string SocketServerDisconnected = "Disconnected from server";
        /// <summary>
        /// Takes two values, {0} then {1}; the unable-to-connect message takes the attempt count,
        /// e.g. 5 gives "Unable to connect to server after 5 attempts."
        /// </summary>
        public const string SocketServerConnectionFailed = "{0} Connection to server failed with: {1}";
        public const string SocketServerSendMessageError = "Error sendSocketMessage: {0}";
        public const string SocketServerRequestError = "Error processing request: {0}";
        public const string SocketServerReceivedCommandError = "Error onReceiveCommand: {0}";
        public const string SocketServerOutgoingMessage = "Outgoing message: {0}";
        public const string SocketServerProcessingRequest = "Processing request: {0}";
        public const string SocketServerIncomingMessage = "Incoming message: {0}";
        public const string SocketServerUnableToConnect = "Unable to connect to server after {0} attempts.";
        }
}
