using Core.SocketClient.Enums;

namespace Core.SocketClient.Models
{
    /// <summary>
    /// The body of a command's answer. Values carries the result, Updates the per-item outcome of
    /// changes, and Error a text or an object describing a failure.
    /// </summary>
    public class ResponsePayload
    {
        public string Message { get; set; }
        public StatusType Status { get; set; }
        public object Values { get; set; }
        public object Updates { get; set; }
        public object Error { get; set; }
    }
}
