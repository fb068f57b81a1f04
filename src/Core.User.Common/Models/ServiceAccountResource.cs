namespace Core.User.Common.Models
{
    /// <summary>
    /// A Windows service or a scheduled task that runs under a service account.
    /// </summary>
    public class ServiceAccountResource
    {
        /// <summary>
        /// "Windows Service" or "Scheduled Task".
        /// </summary>
        public string ServiceAccountResourceType { get; set; }
        /// <summary>
        /// The service name, which restarts use, or the task name.
        /// </summary>
        public string ServiceAccountResourceName { get; set; }
    }
}
