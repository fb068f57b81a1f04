namespace Core.User.Common.Models
{
    /// <summary>
    /// A service-account update that failed for one user, as listed in the reply's errors.
    /// </summary>
    public class ResetPasswordError
    {
        public string userId { get; set; }
        public string error { get; set; }

        public ResetPasswordError(string userId, string error)
        {
            this.userId = userId;
            this.error = error;
        }
    }
}
