/*
 * Wraps an API call's result in a success flag, an untyped payload and a message.
 */
namespace Core.ConsumerAPI.Models
{
    public class APIResponse
    {
        public bool Success { get; set; }
        public object Data { get; set; }
        public string Message { get; set; }
    }
}
