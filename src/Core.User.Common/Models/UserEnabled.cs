namespace Core.User.Common.Models
{
    /// <summary>
    /// The outcome of enabling or disabling one account. SamAccountName is empty when the account
    /// was not found.
    /// </summary>
    public class UserEnabled
    {
        public string AccountId { get; set; }
        public bool Success { get; set; }
        public string SamAccountName { get; set; }
    }
}
