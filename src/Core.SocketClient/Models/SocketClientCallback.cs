using Core.SocketClient.Enums;

namespace Core.SocketClient.Models
{
    /// <summary>
    /// A command handler's answer, returned to the server through the command's acknowledgement.
    /// </summary>
    public class SocketClientCallback
    {
        public StatusType Status { get; set; }
        public ResponsePayload Payload { get; set; }
    }
}
