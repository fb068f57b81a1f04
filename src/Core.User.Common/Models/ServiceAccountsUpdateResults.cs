namespace Core.User.Common.Models
{
    /// <summary>
    /// The outcome of storing a new password in one service or scheduled task. These results go
    /// back to the server, so Credentials keeps the entry without its password.
    /// </summary>
    public class ServiceAccountsUpdateResults
    {
        private readonly string error;

        /// <summary>
        /// The entry whose account the resource runs under; null when no entry matched.
        /// </summary>
        public ResetPasswords Credentials { get; }
        public ServiceAccountResource Resource { get; }
        public bool Success { get; }

        public ServiceAccountsUpdateResults(ResetPasswords credentials, string resourceType, string resourceName, bool success, string error)
        {
            if (credentials != null)
            {
                Credentials = new ResetPasswords
                {
                    userId = credentials.userId,
                    username = credentials.username,
                    mustChangePasswordAtNextLogon = credentials.mustChangePasswordAtNextLogon,
                    restartServices = credentials.restartServices
                };
            }
            Resource = new ServiceAccountResource
            {
                ServiceAccountResourceType = resourceType,
                ServiceAccountResourceName = resourceName
            };
            Success = success;
            this.error = error;
        }

        /// <summary>
        /// Empty on success.
        /// </summary>
        public string GetError() => error;
    }
}
