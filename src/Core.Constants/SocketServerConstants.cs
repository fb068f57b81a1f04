/*
 * Log message templates for the socket server's listening, connection accepting, message
 * processing and shutdown.
 */
namespace Core.Constants
{
    public class SocketServerConstants
    {
        /// <summary>
        /// A plain name rather than a message, unlike the rest of this class.
        /// </summary>
        public const string SockerServerWorker = "SockerServerWorker";
        public const string SocketServerBeginListeningError = "Error on socket server BeginListening: {0}";
        /// <summary>
        /// Needs two values, {0} and {1}; the other templates here take one or none.
        /// </summary>
        public const string SocketServerWaitingConnection = "SocketServer waiting for a connection at {0} ({1})";
        public const string SocketServerConnectionError = "SocketServer Error: {0}";
        public const string SocketServerAcceptCallbackError = "Error on socket server AcceptCallback: {0}";
        public const string SocketServerDiscardMessage = "Ignoring invalid socket server message received";
        public const string SocketServerProcessingMessage = "Socket Server processing a message";
        public const string SocketServerProcessingMessageError = "Error processing socket server message: {0}";
        public const string SocketServerShutdown = "Socket Server Shutting down";
    }
}
