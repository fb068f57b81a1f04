namespace Core.User.Common.Models
{
    /// <summary>
    /// One entry of the "passwords" command parameter. The lower-case names are the JSON names the
    /// server sends.
    /// </summary>
    public class ResetPasswords
    {
        public string userId { get; set; }
        /// <summary>
        /// Only service-account updates read it; they look it up by userId when it is empty.
        /// </summary>
        public string username { get; set; }
        public string password { get; set; }
        public bool mustChangePasswordAtNextLogon { get; set; }
        /// <summary>
        /// Service-account updates restart the services that run under the account when set.
        /// </summary>
        public bool restartServices { get; set; }
    }
}
