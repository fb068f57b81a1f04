namespace Core.SocketClient.Models
{
    /// <summary>
    /// One password change reported by the password filter on a domain controller.
    /// </summary>
    public class PFMessage
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
