namespace Core.User.Common.Models
{
    /// <summary>
    /// The outcome of one password reset. The lower-case names are the JSON names the server reads.
    /// </summary>
    public class ResetPasswordResponse
    {
        public string userId { get; set; }
        public string username { get; set; }
        /// <summary>
        /// Empty on success.
        /// </summary>
        public string message { get; set; }
        /// <summary>
        /// 200 on success, 404 when the user was not found, 500 on any other failure.
        /// </summary>
        public int statusCode { get; set; }
        public bool success { get; set; }
    }
}
